/*
 * Wraps a TwitchHelixApi built from a new TwitchLib TwitchAPI, the stored access token and a
 * client id, and forwards the wrapper's Log and Error events through its own events. InitAsync
 * starts the wrapper only when a token exists.
 */
using System;
using System.Threading.Tasks;
using TwitchHelix;
using Twitch_Switch.AppSettings;
using Twitch_Switch.TokenGenerator;

namespace Twitch_Switch.Twitch
{
    public class TwitchApiService : ITwitchApiService
    {
        public TwitchHelixApi Helix { get; }
        private readonly ISettingsService _settings;

        public TwitchApiService(ISettingsService settings)
        {
            _settings = settings;
            Helix = new TwitchHelixApi(
                new TwitchLib.Api.TwitchAPI(),
                settings.AccessToken,
                Models.ClientID.ID,
                null);
            // The lambdas read Log and Error when they fire, so handlers subscribed after
            // construction still receive messages.
            Helix.Log += (s) => Log?.Invoke(s);
            Helix.Error += (s, e) => Error?.Invoke(s, e);
        }

        public bool LoggedIn => Helix.LoggedIn;

        public Task<bool> IsPartnerAffiliate() => Helix.IsPartnerAffiliate();

        public Task InitAsync()
        {
            // With no stored token, initialization is skipped and reported as already complete.
            if (string.IsNullOrWhiteSpace(_settings.AccessToken))
                return Task.CompletedTask;
            return Helix.InitAsync(null);
        }

        public event Action<string> Log;
        public event Action<string, Exception> Error;
    }
}
