/*
 * Exposes one read-only, process-wide client identifier string through a static property.
 */
using Twitch_Switch.AppSettings;
using Twitch_Switch.Twitch;

namespace Twitch_Switch.TokenGenerator
{
    /// <summary>Static twitch-app client id.</summary>
    public static class ClientID
    {
        public static string ID { get; } = "YOUR_TWITCH_CLIENT_ID";
    }
}
