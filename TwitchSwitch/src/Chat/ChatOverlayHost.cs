using System.ComponentModel;
using Twitch_Switch.Properties;

namespace Twitch_Switch.Chat
{
    /// <summary>
    /// Keeps the chat overlay open while Settings.ChatOverlayEnabled is set and restarts the chat
    /// listeners when a setting that chooses their sources changes. Started once, after the main
    /// window is shown.
    /// </summary>
    public static class ChatOverlayHost
    {
        private static ChatOverlayWindow? _window;

        public static void Start(IChatService chat)
        {
            Settings.Default.PropertyChanged += (_, e) => OnSettingChanged(chat, e);
            Apply(chat);
        }

        private static void OnSettingChanged(IChatService chat, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Settings.ChatOverlayEnabled):
                    Apply(chat);
                    break;
                case nameof(Settings.ChatTwitchEnabled):
                case nameof(Settings.ChatYoutubeChannel):
                case nameof(Settings.ChatKickChannel):
                case nameof(Settings.Username):
                    if (_window != null) chat.Restart();
                    break;
            }
        }

        private static void Apply(IChatService chat)
        {
            if (Settings.Default.ChatOverlayEnabled && _window == null)
            {
                chat.Restart();
                _window = new ChatOverlayWindow(chat);
                _window.Closed += (_, _) => _window = null;
                _window.Show();
            }
            else if (!Settings.Default.ChatOverlayEnabled && _window != null)
            {
                _window.Close();
                chat.Stop();
            }
        }
    }
}
