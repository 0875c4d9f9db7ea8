using TwitchStandIn;

namespace TwitchSwitch.Tests.TwitchHelix;

/// <summary>
/// Starts the Twitch stand-in (streamer "Streamer") on a free 127.0.0.1 port and points
/// TWITCHLIB_BASE_URL at it; Dispose stops it and puts the variable back. Tests that use it share
/// the "TWITCHLIB_BASE_URL" collection (or "Core") so that they do not run at the same time.
/// </summary>
sealed class TwitchAtStandIn : IDisposable
{
    private readonly string _old = Environment.GetEnvironmentVariable("TWITCHLIB_BASE_URL");

    public TwitchServer Twitch { get; } = new("Streamer");

    public TwitchAtStandIn() => Environment.SetEnvironmentVariable("TWITCHLIB_BASE_URL", Twitch.Url);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TWITCHLIB_BASE_URL", _old);
        Twitch.Dispose();
    }
}
