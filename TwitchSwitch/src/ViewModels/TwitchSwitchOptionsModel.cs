/*
 * Holds bindable app options: version text, chat and follow flags, and the welcome message with
 * its show flag, mostly as generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Twitch_Switch.ViewModels
{
    public partial class TwitchSwitchOptionsModel : BaseViewModel
    {
        [ObservableProperty] private string _version;

        [ObservableProperty]
        private bool _sendChatMessage;

        private bool _showWelcomeMessage = true;

        public bool ShowWelcomeMessage
        {
            // True until the options turn it off.
            get => _showWelcomeMessage;
            set
            {
                _showWelcomeMessage= value;
                // Unlike the generated properties, this setter notifies even when the value is
                // unchanged.
                Notify("ShowWelcomeMessage");
            }
        }

        [ObservableProperty] private string _welcomeMessage = @"Hello and welcome. It looks like that the server is offline atm. If the problem doesnt solve itself, feel free to send me a message me on discord.";

        [ObservableProperty] private bool _followChannel = true;
    }
}
