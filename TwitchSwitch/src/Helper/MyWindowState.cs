using System.Windows;

namespace Twitch_Switch.Helper;

public static class MyWindowState
{
    public static void MinimizeWindow()
    {
        Application.Current.MainWindow.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The title bar's maximize button: a maximized window goes back to its normal size.
    /// </summary>
    public static void MaximizeWindow()
    {
        var window = Application.Current.MainWindow;
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
