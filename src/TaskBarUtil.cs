using System;

namespace Simulator
{
    /// <summary>
    /// Taskbar helpers.
    /// </summary>
    static class TaskBarUtil
    {
        const uint WM_MOUSEMOVE = 0x0200;
        const int STEP = 5;

        /// <summary>
        /// Clears the tray icons of processes that are gone: the shell drops such an icon when the
        /// mouse moves over it, so WM_MOUSEMOVE is sent across the notification area and its
        /// overflow area.
        /// </summary>
        internal static void RefreshNotificationArea()
        {
            IntPtr trayWnd = NativeMethods.FindWindow("Shell_TrayWnd", null);
            IntPtr notifyWnd = NativeMethods.FindWindowEx(trayWnd, IntPtr.Zero, "TrayNotifyWnd", null);
            IntPtr pagerWnd = NativeMethods.FindWindowEx(notifyWnd, IntPtr.Zero, "SysPager", null);
            RefreshToolbars(pagerWnd);
            RefreshToolbars(notifyWnd);
            RefreshToolbars(NativeMethods.FindWindow("NotifyIconOverflowWindow", null));
        }

        /// <summary>
        /// Moves the mouse across every toolbar window under the parent.
        /// </summary>
        static void RefreshToolbars(IntPtr parent)
        {
            if (parent == IntPtr.Zero)
            {
                return;
            }
            IntPtr toolbar = IntPtr.Zero;
            while ((toolbar = NativeMethods.FindWindowEx(parent, toolbar, "ToolbarWindow32", null)) != IntPtr.Zero)
            {
                var rect = new NativeMethods.Rect();
                NativeMethods.GetClientRect(toolbar, ref rect);
                for (int x = 0; x < rect.Right; x += STEP)
                {
                    for (int y = 0; y < rect.Bottom; y += STEP)
                    {
                        NativeMethods.SendMessage(toolbar, WM_MOUSEMOVE, 0, (y << 16) + x);
                    }
                }
            }
        }
    }
}
