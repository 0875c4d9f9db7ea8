using InternetPing;
using System;

namespace Twitch_Switch.Internet;

public class InternetService : IInternetService
{
    private readonly InternetPing.InternetPing _ping;

    public InternetPing.InternetPing RawPing => _ping;

    public InternetService()
    {
        _ping = new InternetPing.InternetPing("www.twitch.tv");

        // hook once and forward
        _ping.Internet += b => Internet?.Invoke(b);
        _ping.Retry += b => Retry?.Invoke(b);
    }

    public bool IsConnected => _ping.IsConnected;
    public event Action<bool>? Internet;
    public event Action<bool>? Retry;

    public void Start() => _ping.Start();
}
