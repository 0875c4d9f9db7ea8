using Twitch_Switch.Properties;

namespace Twitch_Switch.Commands
{
    public partial class CommandsViewModel
    {
        private static void SaveInterval(object interval)
        {
            Settings.Default.StatusUpdateInterval = (string)interval;
            Settings.Default.Save();
        }
    }
}
