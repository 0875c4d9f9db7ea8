/*
 * Reports connectivity and raises connection and retry events once started.
 */
using System;

namespace Twitch_Switch.Internet;

public interface IInternetService
{
    bool IsConnected { get; }
    event Action<bool> Internet;
    event Action<bool> Retry;
    void Start();
}
