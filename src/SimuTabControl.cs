/*
 * Runs simulator executables as tabs, one process per tab. AddTabItem creates a tab with a hotkey
 * letter. Initialize starts the executable minimized, stores the process on the tab and in
 * appList, and returns a task that waits until the process is idle for input. Launch then hands
 * each tab its process on the UI thread and watches it on a background task until it exits,
 * removing both the tab and the list entry. Dispose kills whatever processes are still listed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Simulator
{
    /// <summary>
    /// 仿真器选项卡
    /// </summary>
    internal class SimuTabControl : TabControl, System.IDisposable
    {
        /// <summary>
        /// Processes not yet seen to exit; the watchers in Launch remove exited ones, and Dispose
        /// kills the rest.
        /// </summary>
        private readonly List<Process> appList = new List<Process>();
        /// <summary>
        /// Hotkeys are assigned by tab position, so the 27th and later tabs get an empty hotkey.
        /// </summary>
        private readonly char[] hotkeys = new char[] { 'Q', 'W', 'E', 'R', 'T', 'Y', 'U', 'I', 'O', 'P', 'A', 'S', 'D', 'F', 'G', 'H', 'J', 'K', 'L', 'Z', 'X', 'C', 'V', 'B', 'N', 'M' };

        public SimuTabControl()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            Process[] processes;
            lock (appList)
            {
                // The snapshot lets the kills run outside the lock while watcher tasks may still
                // remove entries.
                processes = appList.ToArray();
            }
            foreach (Process process in processes)
            {
                try
                {
                    // Kill failures, such as a process that has already exited, are swallowed so
                    // the remaining processes are still killed and disposed.
                    process.Kill();
                }
                catch (Exception) { }
                finally
                {
                    process?.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 添加选项卡
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        internal SimuTabItem AddTabItem(string title)
        {
            // With two tabs already added, the new tab gets hotkeys[2], 'E'.
            var tabItem = new SimuTabItem(title, Items.Count < hotkeys.Length ? hotkeys[Items.Count].ToString() : string.Empty);
            Items.Add(tabItem);
            return tabItem;
        }

        /// <summary>
        /// 启动仿真器进程
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="arg"></param>
        /// <param name="tabItem"></param>
        /// <returns></returns>
        internal Task Initialize(string fileName, string arg, SimuTabItem tabItem)
        {
            // A missing executable returns a completed task and leaves the tab without a process.
            if (!File.Exists(fileName))
                return Task.Delay(0);
            var startInfo = new ProcessStartInfo(fileName)
            {
                WorkingDirectory = Path.GetDirectoryName(fileName),
                Arguments = arg,
                WindowStyle = ProcessWindowStyle.Minimized
            };
            var process = Process.Start(startInfo);
            tabItem.Process = process;
            appList.Add(process);
            // Awaiting the returned task waits for the started process to become idle for input
            // before Launch embeds it.
            return Task.Factory.StartNew(() => process.WaitForInputIdle());
        }

        /// <summary>
        /// 嵌入并监视进程
        /// </summary>
        internal void Launch()
        {
            foreach (object item in Items)
            {
                if (item is SimuTabItem tabItem)
                {
                    Task.Factory.StartNew(() =>
                    {
                        var process = tabItem.Process;
                        // BeginInvoke queues the embedding without blocking, so this task goes
                        // straight on to wait for exit.
                        tabItem.Dispatcher.BeginInvoke(new Action(() => tabItem.Initialize(process)));
                        // When the tab has no process, this returns at once and the tab is removed
                        // immediately.
                        process?.WaitForExit();
                        tabItem.Dispatcher.Invoke(() =>
                        {
                            // The check covers a tab that the close button has already removed.
                            if (Items.Contains(tabItem))
                                Items.Remove(tabItem);
                        });
                        // Removing the exited process means Dispose will not try to kill it. The
                        // lock keeps watchers that finish together and Dispose from racing on the list.
                        lock (appList)
                        {
                            if (appList.Contains(process))
                                appList.Remove(process);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// 刷新
        /// </summary>
        internal void Refresh()
        {
            foreach (object item in Items)
            {
                if (item is SimuTabItem tabItem)
                    tabItem.Refresh();
            }
        }
    }
}
