/*
 * Shows the chat messages in an overlay window whose position and size are read from and written
 * back to the application settings. The constructor restores the bounds and binds the list to the
 * chat service's message collection and the item look to the settings. New messages and layout
 * settings then scroll the list to the newest entry. The lock setting switches the window between
 * click-through and a draggable, resizable frame. Lock state is first applied on
 * SourceInitialized, because the Win32 style bits need a window handle.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Twitch_Switch.Properties;

namespace Twitch_Switch.Chat
{
    public partial class ChatOverlayWindow : Window
    {
        // Extended window styles for the click-through mode
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// These bits go into the extended style: transparent lets mouse input fall through to
        /// windows below, tool window keeps the overlay out of the taskbar and Alt+Tab, and
        /// no-activate stops clicks from taking focus from the foreground window.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        // A nearly transparent but hit-testable brush: makes the unlocked window draggable.
        private static readonly Brush HitTestBackground =
            new SolidColorBrush(Color.FromArgb(0x01, 0x00, 0x00, 0x00));

        private readonly IChatService _chat;

        public ChatOverlayWindow(IChatService chat)
        {
            InitializeComponent();
            _chat = chat;

            Settings settings = Settings.Default;
            Left = settings.ChatOverlayLeft;
            Top = settings.ChatOverlayTop;
            Width = settings.ChatOverlayWidth;
            Height = settings.ChatOverlayHeight;
            // Runs after the saved bounds are assigned, since it checks them against the virtual
            // screen and may replace Left and Top.
            EnsureOnScreen();

            // The item look binds font size, background opacity, timestamp and platform marker
            // to the settings.
            DataContext = settings;
            ChatList.ItemsSource = _chat.Messages;
            // Both subscriptions are removed in Closed; otherwise the longer-lived collection and
            // settings objects would keep a reference to this window after it closes.
            _chat.Messages.CollectionChanged += Messages_CollectionChanged;
            settings.PropertyChanged += Settings_PropertyChanged;

            SourceInitialized += (_, _) => ApplyLockState();
            MouseLeftButtonDown += (_, e) =>
            {
                // Dragging is allowed only while unlocked, matching the frame and resize grip that
                // are shown in that state.
                if (!Settings.Default.ChatOverlayLocked && e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };
            // Bounds are stored while closing, before the window is gone, so the next overlay
            // opens where this one was.
            Closing += (_, _) => SaveBounds();
            Closed += (_, _) =>
            {
                _chat.Messages.CollectionChanged -= Messages_CollectionChanged;
                Settings.Default.PropertyChanged -= Settings_PropertyChanged;
            };
        }

        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Settings.ChatOverlayLocked):
                    // Saving first stores any position or size the user set while unlocked, before
                    // the window becomes fixed.
                    SaveBounds();
                    ApplyLockState();
                    break;
                case nameof(Settings.ChatTimestamp):
                case nameof(Settings.ChatShowPlatform):
                case nameof(Settings.ChatFontSize):
                    // these change the message layout — refresh it
                    ChatList.Items.Refresh();
                    ScrollToNewest();
                    break;
            }
        }

        private void Messages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            ScrollToNewest();
        }

        private void ScrollToNewest()
        {
            // Background priority runs the scroll after pending layout work, so ScrollToEnd sees
            // an extent that already includes the new or re-laid-out message.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(Scroller.ScrollToEnd));
        }

        /// <summary>
        /// Locked: the window is click-through — it never takes mouse events, so the window
        /// underneath keeps them. Unlocked: draggable/resizable, with a visible frame.
        /// </summary>
        private void ApplyLockState()
        {
            bool locked = Settings.Default.ChatOverlayLocked;
            EditFrame.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
            // A transparent brush takes no hit tests, while the nearly transparent one lets the
            // client area receive the mouse for dragging.
            Background = locked ? Brushes.Transparent : HitTestBackground;
            ResizeMode = locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;

            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return; // not shown yet — SourceInitialized will call us again
            }

            // The current style is read first so other bits are kept; tool window and no-activate
            // are set in both states, and only the transparent bit is toggled.
            int style = GetWindowLong(handle, GWL_EXSTYLE)
                | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            style = locked
                ? style | WS_EX_TRANSPARENT
                : style & ~WS_EX_TRANSPARENT;
            SetWindowLong(handle, GWL_EXSTYLE, style);
        }

        private void SaveBounds()
        {
            if (WindowState != WindowState.Normal)
            {
                return; // keep the restore bounds, not a transient maximized rect
            }
            Settings settings = Settings.Default;
            settings.ChatOverlayLeft = Left;
            settings.ChatOverlayTop = Top;
            settings.ChatOverlayWidth = Width;
            settings.ChatOverlayHeight = Height;
        }

        /// <summary>
        /// Keeps the window reachable after a monitor change — otherwise it could be
        /// saved off-screen and become impossible to drag back.
        /// </summary>
        private void EnsureOnScreen()
        {
            const double margin = 50;
            // Example: on a virtual screen from 0 and 1920 wide, Left -300 with Width 200 ends at
            // -100, which is under 50, so the window moves to (50, 200); Left 1900 is past 1870
            // and is moved too. The top check has no margin, so any Top above the virtual screen
            // resets it.
            if (Left + Width < SystemParameters.VirtualScreenLeft + margin
                || Left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - margin
                || Top < SystemParameters.VirtualScreenTop
                || Top > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - margin)
            {
                Left = 50;
                Top = 200;
            }
        }
    }
}
