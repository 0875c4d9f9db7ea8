using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Twitch_Switch.ViewModels
{
    public partial class TwitchSwitchOptionsModel : BaseViewModel
    {
        [ObservableProperty] private string _version;

        /// <summary>
        /// Generates SendChatMessage with change notification.
        /// </summary>
        [ObservableProperty]
        private bool _sendChatMessage;

        private bool _showWelcomeMessage;

        public bool ShowWelcomeMessage
        {
            // The getter assigns true and returns it, so the property always reads true whatever
            // was set.
            get => _showWelcomeMessage = true;
            set
            {
                _showWelcomeMessage= value;
                Notify("ShowWelcomeMessage");
            }
        }

        /// <summary>
        /// Default chat greeting used until it is changed.
        /// </summary>
        [ObservableProperty] private string _welcomeMessage = @"Hello and welcome. It looks like that the server is offline atm. If the problem doesnt solve itself, feel free to send me a message me on discord.";

        [ObservableProperty] private bool _followChannel = true;
    }
}
