/*
 * Declares the user32 functions the simulator calls and the structs they fill, laid out field by
 * field to match the native ones. Most are bare imports; only GetWindowPlacement goes through a
 * wrapper, which fills in the struct size before the call.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Simulator
{
    /// <summary>
    /// user32 declarations.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// Matches the native RECT: four ints in the order left, top, right, bottom. From
        /// GetClientRect, Left and Top come back zero, so Right and Bottom are the width and
        /// height.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public int Width
            {
                get { return Right - Left; }
                // Keeps Left and moves Right: with Left 10, setting Width to 100 gives Right 110.
                set { Right = Left + value; }
            }

            public int Height
            {
                get { return Bottom - Top; }
                set { Bottom = Top + value; }
            }
        }

        /// <summary>
        /// Field order and types must match the native WINDOWPLACEMENT; System.Drawing.Point is two
        /// ints, like the native POINT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WindowPlacement
        {
            /// <summary>
            /// The wrapper below sets this to the struct's byte size before each read.
            /// </summary>
            public int Length;
            public int Flags;
            public int ShowCmd;
            public Point PtMinPosition;
            public Point PtMaxPosition;
            public Rect RcNormalPosition;
        }

        internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// lParam is a plain int, so callers pack two values themselves: TaskBarUtil puts y in the
        /// high 16 bits and x in the low, so x 10 and y 5 give 327690.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hWnd, ref Rect lpRect);

        [DllImport("user32.dll")]
        internal static extern bool GetClientRect(IntPtr hWnd, ref Rect lpRect);

        [DllImport("user32.dll")]
        internal static extern bool MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// Sets the Length that GetWindowPlacement and SetWindowPlacement require.
        /// </summary>
        internal static bool GetWindowPlacement(IntPtr hWnd, ref WindowPlacement lpwndpl)
        {
            lpwndpl.Length = Marshal.SizeOf(typeof(WindowPlacement));
            return GetWindowPlacementNative(hWnd, ref lpwndpl);
        }

        /// <summary>
        /// Imported under a private name so that the public wrapper can keep the name
        /// GetWindowPlacement.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
        static extern bool GetWindowPlacementNative(IntPtr hWnd, ref WindowPlacement lpwndpl);

        [DllImport("user32.dll")]
        internal static extern bool SetWindowPlacement(IntPtr hWnd, ref WindowPlacement lpwndpl);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, int lParam);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Unicode binds the wide-char export and passes strings as UTF-16; a null class or title
        /// matches any.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);
    }
}
