using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Twitch_Switch
{
    /// <summary>
    /// Lets a borderless window maximize to the work area of its monitor, so the taskbar stays
    /// visible.
    /// </summary>
    public class WindowResizer
    {
        private const int WM_GETMINMAXINFO = 0x0024;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, MonitorOptions dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        public WindowResizer(Window window)
        {
            // The hook needs the window handle, which exists once the window has been shown.
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero)
                HwndSource.FromHwnd(handle)?.AddHook(WndProc);
            else
                window.SourceInitialized += (s, e) => HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_GETMINMAXINFO)
                return IntPtr.Zero;

            var monitor = MonitorFromWindow(hwnd, MonitorOptions.MONITOR_DEFAULTTONEAREST);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
                return IntPtr.Zero;

            // Position and size are relative to the monitor, so the maximized window fills the
            // work area and leaves the taskbar uncovered.
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            mmi.ptMaxPosition.x = info.rcWork.Left - info.rcMonitor.Left;
            mmi.ptMaxPosition.y = info.rcWork.Top - info.rcMonitor.Top;
            mmi.ptMaxSize.x = info.rcWork.Right - info.rcWork.Left;
            mmi.ptMaxSize.y = info.rcWork.Bottom - info.rcWork.Top;
            Marshal.StructureToPtr(mmi, lParam, true);

            // Not handled, so WPF still applies the window's MinWidth and MinHeight.
            return IntPtr.Zero;
        }
    }
}
