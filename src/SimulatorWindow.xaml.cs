/*
 * A main window that hides to a tray icon instead of closing. The tray menu and a double-click on
 * the icon both refresh the shared tab control and show the window. Closing the window only hides
 * it until Exit sets isShutdown. Exit disposes the tab control, which kills the simulator
 * processes, and the tray icon, then ends the current process. A tab's close button asks for
 * confirmation, removes the tab, kills its process, and exits the application once no tabs remain.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Simulator.Properties;

using FmForms = System.Windows.Forms;

namespace Simulator
{
    /// <summary>
    /// SimulatorWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SimulatorWindow : Window, System.IDisposable
    {
        /// <summary>
        /// Created in the constructor; Dispose sets it to null so that a second Dispose skips it.
        /// </summary>
        FmForms.NotifyIcon notifyIcon;
        /// <summary>
        /// Set only by Exit; while it is false, every close request is turned into a hide.
        /// </summary>
        bool isShutdown;
        /// <summary>
        /// 构造
        /// </summary>
        public SimulatorWindow()
        {
            InitializeComponent();
            CreateIcon();
            Closing += MainWindow_Closing;
        }
        #region 菜单
        /// <summary>
        /// 创建菜单
        /// </summary>
        void CreateIcon()
        {
            // The icon is visible from the start, so the hidden window can always be reopened from
            // the tray.
            notifyIcon = new FmForms.NotifyIcon()
            {
                Text = "Simulator",
                Icon = Resource.controlpanel,
                Visible = true
            };
            // 添加菜单项
            FmForms.MenuItem open = new FmForms.MenuItem("打开(Open)");
            open.Click += new EventHandler(Open_Click);
            FmForms.MenuItem exit = new FmForms.MenuItem("退出(Exit)");
            exit.Click += new EventHandler(Exit_Click);
            //关联托盘控件
            FmForms.MenuItem[] children = new System.Windows.Forms.MenuItem[] { open, exit };
            notifyIcon.ContextMenu = new FmForms.ContextMenu(children);
            notifyIcon.MouseDoubleClick += new FmForms.MouseEventHandler(NotifyIcon_MouseDoubleClick);
        }
        /// <summary>
        /// 打开
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Open_Click(object sender, EventArgs e)
        {
            Visible();
        }
        /// <summary>
        /// 退出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Exit_Click(object sender, EventArgs e)
        {
            Exit();
        }
        /// <summary>
        /// 双击图标
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotifyIcon_MouseDoubleClick(object sender, FmForms.MouseEventArgs e)
        {
            Visible();
        }
        /// <summary>
        /// 窗口关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!isShutdown)
            {
                Hidden();
                // Cancelling keeps the window object alive, so the tray can show it again later.
                e.Cancel = true;
            }
        }
        /// <summary>
        /// 显示
        /// </summary>
        private void Visible()
        {
            // Tabs are refreshed before the window reappears.
            Program.SimuTabControl.Refresh();
            WindowState = System.Windows.WindowState.Normal;
            Visibility = System.Windows.Visibility.Visible;
            ShowInTaskbar = true;
            Show();
            Activate();//获取焦点
        }
        /// <summary>
        /// 隐藏
        /// </summary>
        private void Hidden()
        {
            // Removing the window from the taskbar as well leaves the tray icon as the only way
            // back to it.
            ShowInTaskbar = false;
            Visibility = System.Windows.Visibility.Hidden;
        }
        /// <summary>
        /// 退出
        /// </summary>
        internal void Exit()
        {
            isShutdown = true;
            // The icon is hidden before exit so it does not linger in the tray.
            notifyIcon.Visible = false;
            // Disposing kills the remaining simulator processes through the tab control before the
            // application ends.
            Dispose();
            if (FmForms.Application.AllowQuit)
            {
                FmForms.Application.Exit();
                // Both branches kill the current process, so the application ends even if
                // Application.Exit returns while other loops are still running.
                Process.GetCurrentProcess().Kill();

            }
            else
            {
                Process.GetCurrentProcess().Kill();
            }

        }

        #endregion
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the shared tab control kills every simulator process it still lists.
                Program.SimuTabControl.Dispose();
                if (notifyIcon != null)
                {
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }
            }

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // With no tab control there is nothing to close or count.
            if (Program.SimuTabControl == null)
                return;
            if (sender is Button btn)
            {
               
                var result = MessageBox.Show($"关闭仿真器将会导致设备离线，是否继续？{Environment.NewLine}Will cause the device to be offline, continue or not?", "Simulator", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Answering No leaves the tab and its process untouched.
                if (result == MessageBoxResult.No)
                    return;

                // The tab that holds the clicked button is looked up; if none is found, nothing is
                // removed, but the empty-tab check below still runs.
                var stbItem = btn.GetParent<SimuTabItem>();
                if (stbItem != null)
                {
                    // The tab is removed before the kill so that the watcher in Launch finds it
                    // gone and skips its own removal. Kill failures, such as a process that has
                    // already exited, are ignored.
                    Program.SimuTabControl.Items.Remove(stbItem);
                    try
                    {
                        stbItem?.Process?.Kill();
                    }
                    catch (Exception) { }
                }
            }
            // Closing the last tab exits the whole application, including the tray icon.
            if (Program.SimuTabControl.Items.Count == 0)
            {
                this.Exit();
            }
        }
    }
}
