/*
 * Declares user32 and gdi32 entry points with the constants and structs they take. The class holds
 * no state, so each call stands alone and any ordering is left to callers.
 */
namespace Application_Network_WebCamHelp {
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Win32 calls and constants of the launcher window.
    /// </summary>
    internal static class WIN_API {
        /// <summary>
        /// Index for GetWindowLong that returns the window's style bits.
        /// </summary>
        public const int GWL_STYLE = -16;
        /// <summary>
        /// This style bit is set while the window is minimized, so a GetWindowLong(GWL_STYLE)
        /// result can be tested against it.
        /// </summary>
        public const int WS_MINIMIZE = 0x20000000;
        /// <summary>
        /// ShowWindow command that restores a minimized window.
        /// </summary>
        public const int SW_RESTORE = 9;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// cbSize must hold Marshal.SizeOf of this struct before GetMonitorInfo is called, or the
        /// call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MonitorInfoEx {
            public uint cbSize;
            public RECT Monitor;
            public RECT WorkArea;
            public uint Flags;
            /// <summary>
            /// The 32 characters sit inline, matching the Unicode layout of the native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
        }

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        // hWndInsertAfter is a handle; -1 is HWND_TOPMOST.
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(ref POINT lpPoint);

        /// <summary>
        /// The same string yields the same message id in every process, so PostMessage can use it
        /// across programs.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
    }
}
