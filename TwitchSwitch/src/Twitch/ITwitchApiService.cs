/*
 * Wraps the Helix API with login state, async initialisation, a partner or affiliate check, and
 * log and error events.
 */
using System;
using System.Threading.Tasks;
using TwitchHelix;

namespace Twitch_Switch.Twitch;

public interface ITwitchApiService
{
    TwitchHelixApi Helix { get; }
    bool LoggedIn { get; }
    Task<bool> IsPartnerAffiliate();
    Task InitAsync();
    event Action<string> Log;
    event Action<string, Exception> Error;
}
