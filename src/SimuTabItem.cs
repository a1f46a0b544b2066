/*
 * Embeds the visible, titled top-level windows of another process inside a WPF tab. Initialize
 * polls the process for a main window, then reparents each matching window from GetWindows into
 * its own Windows Forms panel hosted in the tab's Grid. The last window handled becomes the one
 * that Refresh and the stored panel refer to, and each window gets a SizeChanged handler that
 * calls OnResize. Refresh does nothing until Initialize has found a window, and it acts only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WForms = System.Windows.Forms;

namespace Simulator
{
    class SimuTabItem : TabItem
    {
        #region Constants

        const int NDELAYTIME = 100;
        const int NMAXTRIES = 60;

        const int GWL_STYLE = -16;
        const int WS_CHILD = 0x40000000;
        const int WS_VISIBLE = 0x10000000;
        const uint WM_CHANGEUISTATE = 0x0127;
        const byte UIS_SET = 1;
        const byte UISF_ACTIVE = 4;
        const int SW_SHOWNORMAL = 1;

        #endregion

        #region Fields/properties

        #region Public

        internal Process Process { get; set; }
        internal Grid Grid { get; }
        internal WForms.Integration.WindowsFormsHost Host { get; private set; }

        #endregion

        #region Private

        IntPtr mainWindow = IntPtr.Zero;
        bool isInit;
        WForms.Panel formsPanel;

        #endregion
        #endregion


        #region Methods

        #region Constructors

        internal SimuTabItem(string title, string hotkey = null)
        {
            // The underscore marks an access key, so title "Run" with hotkey "R" gives "Run(_R)".
            Header = string.IsNullOrWhiteSpace(hotkey) ? title : $"{title}(_{hotkey})";
            Grid = new Grid();
            Content = Grid;
        }

        #endregion

        #region Initialize

        internal void Initialize(Process process)
        {
            if (process == null) return;
            Process = process;

            //get main window
            var result = false;
            // Each pass with no handle sleeps 100 ms; after 60 misses (about 6 s) the loop ends
            // and enumeration proceeds anyway, possibly finding nothing.
            var cnt = 0;
            do
            {
                if (process.MainWindowHandle == IntPtr.Zero)
                {
                    Thread.Sleep(NDELAYTIME);
                    cnt++;
                    continue;
                }
                result = true;
            } while (!result && cnt < NMAXTRIES);
            // foreach all windows
            var wnd = GetWindows(Process);
            foreach (var iter in wnd)
            {
                // create forms panel
                var panel = new WForms.Panel() { Dock = DockStyle.Left };

                // Host is reassigned on each pass, so it ends up referring to the last window's
                // host.
                Host = new WForms.Integration.WindowsFormsHost { Child = panel };
                Grid.Children.Add(Host);

                // Replaces the whole style with child plus visible, which removes caption and
                // border bits.
                NativeMethods.SetWindowLong(
                    iter, GWL_STYLE,
                    new IntPtr(WS_CHILD | WS_VISIBLE));
                NativeMethods.SetParent(iter, panel.Handle);
                // BitConverter packs the bytes little-endian, so {1, 4} becomes 0x0401: UIS_SET in
                // the low word and UISF_ACTIVE in the high word.
                NativeMethods.SendMessage(
                    iter, WM_CHANGEUISTATE,
                    BitConverter.ToInt16(new byte[] { UIS_SET, UISF_ACTIVE }, 0), 0);
                mainWindow = iter;
                formsPanel = panel;

                // The handler captures this window's handle; calling Initialize again adds further
                // handlers.
                SizeChanged += (o, e) => OnResize(iter);
            }
        }

        #endregion

        #region OnResize

        internal void OnResize(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            InvalidateVisual();
            var rect = new NativeMethods.Rect();
            // The size comes from the window's own screen rectangle, e.g. Left 100 and Right 900
            // give a Grid width of 800.
            NativeMethods.GetWindowRect(hWnd, ref rect);
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            Grid.Width = width;
            Grid.Height = height;
            // Pins the window to the panel's top-left corner at its current size.
            NativeMethods.MoveWindow(hWnd, 0, 0, width, height, true);
        }

        #endregion

        #region Update

        internal void Refresh()
        {
            // A zero handle means Initialize embedded nothing; isInit limits the sequence below to
            // one run.
            if (mainWindow == IntPtr.Zero || isInit)
            {
                return;
            }

            var currentPlacement = new NativeMethods.WindowPlacement();
            NativeMethods.GetWindowPlacement(mainWindow, ref currentPlacement);
            var width = currentPlacement.RcNormalPosition.Width;
            var height = currentPlacement.RcNormalPosition.Height;

            // Remembers the normal size, then shrinks it to 1x1 before detaching the window to the
            // desktop and resetting its style.
            currentPlacement.RcNormalPosition.Width = 1;
            currentPlacement.RcNormalPosition.Height = 1;
            NativeMethods.SetWindowPlacement(mainWindow, ref currentPlacement);

            NativeMethods.SetParent(mainWindow, IntPtr.Zero);

            NativeMethods.SetWindowLong(
                mainWindow, GWL_STYLE, new IntPtr(WS_CHILD | WS_VISIBLE));

            // Puts the window back in normal show state, reattaches it to the panel, then restores
            // the saved size.
            currentPlacement.ShowCmd = SW_SHOWNORMAL;
            NativeMethods.SetWindowPlacement(mainWindow, ref currentPlacement);
            NativeMethods.SetParent(mainWindow, formsPanel.Handle);

            currentPlacement.RcNormalPosition.Width = width;
            currentPlacement.RcNormalPosition.Height = height;
            NativeMethods.SetWindowPlacement(mainWindow, ref currentPlacement);
            
            NativeMethods.SendMessage(
                mainWindow, WM_CHANGEUISTATE, 
                BitConverter.ToInt16(new byte[] { UIS_SET, UISF_ACTIVE }, 0), 0);

            isInit = true;
        }

        #endregion

        #region Util

        static IntPtr[] GetWindows(Process process)
        {
            var hWnds = new List<IntPtr>();
            var hShellWindow = NativeMethods.GetShellWindow();
            // The callback returns true in every case, so enumeration never stops early and only
            // the filters below decide membership.
            var result = NativeMethods.EnumWindows((hWnd, lParam) =>
            {
                if (hWnd == hShellWindow)
                {
                    return true;
                }

                if (!NativeMethods.IsWindowVisible(hWnd))
                {
                    return true;
                }

                if (NativeMethods.GetWindowTextLength(hWnd) == 0)
                {
                    return true;
                }

                NativeMethods.GetWindowThreadProcessId(hWnd, out var windowProcessId);
                // Keeps only windows whose owning process id matches, so windows of other
                // processes are skipped.
                if (windowProcessId != process.Id)
                {
                    return true;
                }

                hWnds.Add(hWnd);
                return true;
            }, 0);

            return hWnds.ToArray();
        }

        #endregion

        #endregion
    }
}
