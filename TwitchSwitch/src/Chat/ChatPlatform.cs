using System.Runtime.CompilerServices;
using Twitch_Switch;

namespace Twitch_Switch.Chat;

/// <summary>Origen del mensaje de chat.</summary>
public enum ChatPlatform
{
    /// <summary>
    /// Twitch is zero, so a message with no platform set counts as Twitch.
    /// </summary>
    Twitch,
    YouTube,
    Kick
}
