/*
 * Wraps a TwitchLib Helix client for one authenticated account. It adds token checks, identity
 * lookup, channel, stream, clip and moderation calls, and chat and PubSub connections. GetUser
 * with no channel name loads the token's own identity (UserId, UserName, DisplayName). Many calls
 * pass that identity as broadcaster, and often also as moderator, so InitAsync, UpdateToken or a
 * connect method must finish first; ValideUserId guards many of them. CreateClip and both validate
 * methods build their own HTTP requests on one static HttpClient, with addresses passed through
 * TwitchAddress. Results are reported through the Log event, and some failures through Error.
 */
using Newtonsoft.Json;
using OAuth.Core;
using System.Net.Http.Headers;
using TwitchHelix.Core.Common;
using TwitchLib.Api;
using TwitchLib.Api.Core.Common;
using TwitchLib.Api.Core.Enums;
using TwitchLib.Api.Core.Exceptions;
using TwitchLib.Api.Helix.Models.Bits;
using TwitchLib.Api.Helix.Models.Chat.Badges.GetChannelChatBadges;
using TwitchLib.Api.Helix.Models.Chat.Badges.GetGlobalChatBadges;
using TwitchLib.Api.Helix.Models.Chat.Emotes.GetGlobalEmotes;
using TwitchLib.Api.Helix.Models.Chat.GetChatters;
using TwitchLib.Api.Helix.Models.Channels.GetChannelFollowers;
using TwitchLib.Api.Helix.Models.Channels.GetChannelInformation;
using TwitchLib.Api.Helix.Models.Channels.ModifyChannelInformation;
using TwitchLib.Api.Helix.Models.Clips.CreateClip;
using TwitchLib.Api.Helix.Models.Clips.GetClips;
using TwitchLib.Api.Helix.Models.EventSub;
using TwitchLib.Api.Helix.Models.Games;
using TwitchLib.Api.Helix.Models.Games.GetGames;
using TwitchLib.Api.Helix.Models.Moderation.BanUser;
using TwitchLib.Api.Helix.Models.Search;
using TwitchLib.Api.Helix.Models.Streams.CreateStreamMarker;
using TwitchLib.Api.Helix.Models.Streams.GetFollowedStreams;
using TwitchLib.Api.Helix.Models.Streams.GetStreams;
using TwitchLib.Api.Helix.Models.Subscriptions;
using TwitchLib.Api.Helix.Models.Users.GetUsers;
using TwitchLib.Api.Interfaces;
using TwitchLib.Client;
using TwitchLib.Client.Enums;
using TwitchLib.Client.Interfaces;
using TwitchLib.Client.Models;
using TwitchLib.PubSub;

namespace TwitchHelix
{
    public class TwitchHelixApi
    {
        /// <summary>
        /// One HttpClient is shared by every instance, so the raw requests in CreateClip and both
        /// validate methods reuse its connections.
        /// </summary>
        static readonly HttpClient _http = new();
        private ITwitchClient? _client;
        private readonly ITwitchAPI _api;
        private TwitchPubSub? _pubsub;
        /// <summary>
        /// Cached user of the access token; IsPartnerAffiliate fills it lazily, while InitAsync,
        /// UpdateToken and both connect methods overwrite it.
        /// </summary>
        private User? _root;
        public string? UserName { get; private set; }
        public string? DisplayName { get; private set; }
        public string? UserId { get; private set; }
        /// <summary>
        /// Set only by GetUser when it looks up the token's own user; it stays false before that.
        /// </summary>
        public bool LoggedIn { get; private set; }

        /// <summary>
        /// Role name to id table; it is empty until GenerateUserTypes runs, and GetUserTypeID
        /// searches it in insertion order.
        /// </summary>
        private List<UserType> UserTypes = new();
        public event Action<string>? Log;
        /// <summary>
        /// Carries failures together with the exception when one exists; ordinary results and many
        /// soft failures go through Log instead.
        /// </summary>
        public event Action<string,Exception?>? Error;

        /// <summary>
        /// With TWITCHLIB_BASE_URL set (e.g. http://127.0.0.1:5200), a Twitch address keeps its path and
        /// query and takes the variable's scheme, host and port; unset, it stays as it is.
        /// </summary>
        private static string TwitchAddress(string address)
        {
            var target = Environment.GetEnvironmentVariable("TWITCHLIB_BASE_URL");
            if (string.IsNullOrWhiteSpace(target))
                return address;
            var to = new Uri(target);
            return $"{to.Scheme}://{to.Authority}" + new Uri(address).PathAndQuery;
        }

        /// <summary>
        /// Every log line in the class passes through here, so a subclass can override this to
        /// redirect or filter output.
        /// </summary>
        protected virtual void OnLog(string message)
        {
            Log?.Invoke(message);
        }

        /// <summary>
        /// The client id is always stored. A blank token leaves whatever AccessToken the settings
        /// already hold, so the token can be supplied later through InitAsync. ConnectChatClient
        /// replaces the chat client given here.
        /// </summary>
        public TwitchHelixApi(ITwitchAPI api, string token, string clientId, ITwitchClient? client = null)
        {
            _api = api;
            _api.Settings.ClientId = clientId;
            _client = client;
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }
            _api.Settings.AccessToken = token;
        }
        public async Task InitAsync(string? token = null)
        {
            // Same rule as the constructor: only a non-blank token replaces the stored one.
            if (!string.IsNullOrWhiteSpace(token))
                _api.Settings.AccessToken = token;

            // Must be awaited before any method that calls ValideUserId, because this is what
            // fills UserId, UserName and DisplayName.
            _root = await GetUser(); // gibt dir UserId/UserName/DisplayName
        }

        // sehr hilfreich in API-Methoden
        private void ValideUserId()
        {
            // Blank counts as unset, so an empty string fails the same way as null.
            if (string.IsNullOrWhiteSpace(UserId))
                throw new InvalidOperationException("UserId not set. Call InitAsync() and await it before using API methods.");
        }

        public async Task<User?> GetUser(string channelName = "")
        {
            List<string> names = new();
            // A blank name means the token's own user: with neither ids nor logins, Helix Get
            // Users answers for the user the access token belongs to.
            bool IsNotLocalUser = !string.IsNullOrWhiteSpace(channelName);

            if (IsNotLocalUser)
            {
                // Every space is removed, not only the ends: "some name" becomes "somename".
                channelName = channelName.Replace(" ", string.Empty);
                names.Add(channelName);
            }
            var user = await this._api.Helix.Users.GetUsersAsync(ids: null, logins: names, accessToken: null);

            // No match returns null without touching the stored identity fields.
            if (user.Users.Length == 0)
                return null;

            // A looked-up channel returns here, so UserId and the other fields only ever describe
            // the token's own account.
            if (IsNotLocalUser)
            {
                OnLog("User: " + user.Users[0].Login);
                return user.Users[0];
            }

            // Always true at this point, since the empty case has already returned.
            this.LoggedIn = user.Users.Length != 0;
            this.UserName = user.Users[0].Login;
            this.DisplayName = user.Users[0].DisplayName;
            this.UserId = user.Users[0].Id;
            OnLog("User: " + this.UserName);
            OnLog("DisplayName: " + this.DisplayName);
            OnLog("UserID: " + this.UserId);
            return user.Users[0];
        }

        /// <summary>
        /// The result is inverted against its name: true means "refresh the token", false means
        /// "the current token is still usable". With no token at all it is true.
        /// </summary>
        public async Task<bool> ValidateToken(string token)
        {
            // A blank token skips the network call and reports that a new token is needed.
            if (string.IsNullOrWhiteSpace(token))
            {
                return true;
            }

            // Declared outside the try so the catch can log whatever body was read before the
            // failure.
            string responseJson = string.Empty;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, TwitchAddress("https://id.twitch.tv/oauth2/validate"));
                request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", token);

                using var response = await _http.SendAsync(request);
                responseJson = await response.Content.ReadAsStringAsync();
                OnLog("Token Response: " + response.IsSuccessStatusCode.ToString());
            }
            catch(Exception ex)
            {
                // After a failure responseJson is usually still empty; Json.NET turns an empty
                // string into null, which the check below treats as needing a new token.
                OnLog("ErrorResponse: " + responseJson + " " + ex.Message);
            }

            var stats = JsonConvert.DeserializeObject<ValidateTokenResponse?>(responseJson);

            // Uses a 600-second margin: expires_in 300 returns true, expires_in 3600 returns
            // false.
            if(stats is null || (stats.expires_in < 600))
                return true; // need new token 

            return false; // current valide token
        }

        // WithScopes: (Valid, HasAllScopes, PayloadOrNull)
        public async Task<(bool Valid, bool HasAllScopes, ValidateTokenResponse? Payload)>
            ValidateTokenAsync(string? token = null, IEnumerable<string>? requiredScopes = null)
        {
            // 1) Token holen (explizit übergebenes > im Lib-Client gesetztes)
            if (string.IsNullOrWhiteSpace(token))
                token = _api?.Settings?.AccessToken;

            // Reached when neither the argument nor the settings hold a token; no request is sent.
            if (string.IsNullOrWhiteSpace(token))
            {
                OnLog("ValidateTokenAsync: no token");
                return (false, false, null);
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, TwitchAddress("https://id.twitch.tv/oauth2/validate"));
                request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", token);

                using var response = await _http.SendAsync(request);

                // Every path returns a tuple. Each failure returns (false, false, null), and only
                // thrown exceptions are reported through Error.
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var data = JsonConvert.DeserializeObject<ValidateTokenResponse>(json);
                    if (data == null) { OnLog("ValidateTokenAsync: parse failed"); return (false, false, null); }

                    // Here valid only means the reported lifetime is positive; unlike
                    // ValidateToken, there is no 600-second margin.
                    bool valid = data.expires_in > 0;

                    // Scope-Prüfung (case-insensitive)
                    var req = requiredScopes?.Select(s => s.ToLowerInvariant()).ToList()
                              ?? _api?.Settings?.Scopes?
                                       .Select(Helpers.AuthScopesToString)
                                       .Where(s => !string.IsNullOrEmpty(s))
                                       .Select(s => s.ToLowerInvariant())
                                       .ToList()
                              ?? new List<string>();

                    // Required scopes come from requiredScopes when it is not null, else from the
                    // stored settings scopes, else none. An empty but non-null requiredScopes
                    // skips the settings fallback, and with nothing required hasAll stays true.
                    // Both sides are lowercased, so "Chat:Read" satisfies "chat:read".
                    bool hasAll = true;
                    if (req.Count > 0)
                    {
                        // A null scope list in the payload counts as no scopes, so every required
                        // scope is then reported missing.
                        var have = new HashSet<string>(data.scopes?.Select(s => s.ToLowerInvariant()) ?? Array.Empty<string>());
                        var missing = req.Where(s => !have.Contains(s)).ToList();
                        hasAll = missing.Count == 0;
                        if (!hasAll) OnLog("ValidateTokenAsync: missing scopes: " + string.Join(", ", missing));
                    }

                    OnLog($"Token valid={valid} scopes={hasAll} login={data.login} expires_in={data.expires_in}s");
                    return (valid, hasAll, data);
                }
                else
                {
                    // The status code and body are logged so the rejection reason stays visible;
                    // no payload is returned.
                    var body = await response.Content.ReadAsStringAsync();
                    OnLog($"ValidateTokenAsync HTTP {(int)response.StatusCode}: {body}");
                    return (false, false, null);
                }
            }
            catch(Exception ex)
            {
                Error?.Invoke("Fehler beim Verbinden mit Twitch API: " + ex.Message, ex);
                return (false, false, null);
            }
        }

        public async Task<bool> UpdateToken(AccessTokenObject token)
        {
            // A null token or blank access token is rejected before anything changes, so the
            // stored token and scopes stay as they were.
            if (token == null)
                return false;

            if (string.IsNullOrWhiteSpace(token.access_token))
                return false;

            _api.Settings.AccessToken = token.access_token;
            _api.Settings.Scopes = new List<AuthScopes>();

            // The stored scope list is rebuilt from scratch, so scopes from a previous token never
            // carry over. A scope string names its member with '_' for ':'; one with no member is
            // left out.
            var scopes = token.scope.ToList();
            // Example: "chat:read" is tried as "chat_read" with case ignored; parsing succeeds
            // only when an AuthScopes member of that name exists.
            foreach (string scope in scopes)
            {
                AuthScopes auth;
                if (Enum.TryParse(scope.Replace(':', '_'), true, out auth))
                    _api.Settings.Scopes.Add(auth);
            }
            // The new token may belong to a different account, so the identity fields and the
            // cached user are reloaded.
            this._root = await GetUser();
            return true;
        }

        public async Task<GetChannelInformationResponse> GetChannel(string userId = "")
        {
            // A blank id falls back to the token's own channel, which requires the identity to be
            // loaded.
            if (string.IsNullOrWhiteSpace(userId))
            {
                ValideUserId();
                userId = UserId; // can not be null dump
            }

            GetChannelInformationResponse? channel = await this._api.Helix.Channels.GetChannelInformationAsync(userId);
            if (channel is null)
                throw new NullReferenceException(nameof(channel));

            // Only the first entry of Data is logged; a request for one id returns that channel
            // there.
            OnLog("BroadcasterName: " + channel.Data[0].BroadcasterName);
            OnLog("GameName: " + channel.Data[0].GameName);
            OnLog("GameId: " + channel.Data[0].GameId);
            OnLog("Title: " + channel.Data[0].Title);
            return channel;
        }

        public async Task<Game?> GetGameIdByName(string name)
        {
            // A blank name throws instead of querying, whereas GetGame returns null for it.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new NullReferenceException(nameof(name));
            }
            var result = await _api.Helix.Games.GetGamesAsync(names: new List<string>() { name });
            if (result == null)
            {
                throw new NullReferenceException(nameof(result));
            }
            if (result.Games == null)
            {
                throw new NullReferenceException(nameof(result.Games));
            }
            // Exact-name lookup; no match gives null, which UpdateChannel treats as keeping the
            // current game.
            var game = result.Games.FirstOrDefault();
            OnLog("GameID: " + game?.Id);
            OnLog("GameName: " + game?.Name);
            OnLog("BoxArt: " + game?.BoxArtUrl);
            return game;
        }

        public async Task UpdateChannel(string gameName = "", string title = "")
        {
            // When both values are blank, nothing is sent.
            if (string.IsNullOrWhiteSpace(gameName) && string.IsNullOrWhiteSpace(title))
            {
                return;
            }
            Game? result = null;
            if (!string.IsNullOrWhiteSpace(gameName))
            {
                result = await GetGameIdByName(gameName);
            }
            ModifyChannelInformationRequest informationRequest = new();
            // An unknown game name leaves GameId unset, so only the title changes, if one was
            // given; the log below still shows the requested name.
            if (result is not null)
            {
                informationRequest.GameId = result.Id;
            }
            if (!string.IsNullOrWhiteSpace(title))
            {
                informationRequest.Title = title;
            }
            // This check runs after the game lookup, so that request is made even when the
            // identity is not loaded.
            if (string.IsNullOrWhiteSpace(UserId))
                throw new NullReferenceException(nameof(UserId));
            await this._api.Helix.Channels.ModifyChannelInformationAsync(UserId, informationRequest);
            OnLog("Updated Channel game: " + gameName);
            OnLog("Updated Channel title: " + title);
        }

        public async Task<bool> IsPartnerAffiliate()
        {
            // Loads the token's user only once; later calls reuse _root until another method
            // overwrites it.
            if (_root == null)
                _root = await GetUser();

            var type = _root!.BroadcasterType;
            OnLog("BroadcasterType: " + type);
            // Exact lowercase comparison; any other value, including the empty type of a regular
            // account, returns false.
            return type == "affiliate" || type == "partner";
        }

        public async Task<TwitchLib.Api.Helix.Models.Streams.GetStreams.Stream?> GetLiveStream()
        {
            ValideUserId();
            // Filtered by the own user id, so an empty array means the channel is offline.
            var stream = await this._api.Helix.Streams.GetStreamsAsync(null, 20, null, null, new List<string>() { UserId });

            if (stream.Streams.Length == 0)
            {
                OnLog("Failed no stream found maybe offline?");
                return null;
            }
            OnLog("Stream: " + stream.Streams[0].UserName);
            OnLog("Stream Status: " + stream.Streams[0].Type);
            OnLog("Stream ViewCount: " + stream.Streams[0].ViewerCount.ToString());
            return stream.Streams.FirstOrDefault();
        }

        public async Task<TimeSpan> GetUptime()
        {
            ValideUserId();
            
            var stream = await this._api.Helix.Streams.GetStreamsAsync(null, 20, null, null, new List<string>() { UserId! });

            if (stream.Streams.Length == 0)
            {
                OnLog("Failed no stream found maybe offline?");
                return TimeSpan.Zero;
            }

            // Measured against UtcNow: a start at 10:00 with the current time 12:30 gives
            // 02:30:00. Offline returns TimeSpan.Zero rather than null.
            var duration = DateTime.UtcNow - stream.Streams[0].StartedAt;
            OnLog("Stream Uptime: " + duration.ToString());
            return duration;
        }

        public async Task<GetFollowedStreamsResponse> GetFollowedStreams()
        {
            ValideUserId();

            // Fetches one page of up to 100 followed live streams; no further pages are requested.
            var streams = await this._api.Helix.Streams.GetFollowedStreamsAsync(UserId, 100);
            if (streams == null)
            {
                throw new NullReferenceException("response");
            }
            if (streams.Data == null)
            {
                throw new NullReferenceException(nameof(streams.Data));
            }
            foreach (var stream in streams.Data)
            {
                OnLog($"Followed Stream {stream.UserName} {stream.ViewerCount}");
            }
            return streams;
        }

        public async Task StartRaid(string channel)
        {
            try
            {
                // GetUser with a name leaves the stored identity alone, so UserId is still the
                // raiding channel.
                var user = await GetUser(channel);
                if (user is null)
                {
                    Error?.Invoke("Error channel not found: " + channel, null);
                    return;
                }
                await this._api.Helix.Raids.StartRaidAsync(UserId, user.Id);
            }
            catch (BadScopeException ex)
            {
                Error?.Invoke("Error " + ex.Message, ex);
            }
        }

        public async Task<CreateStreamMarkerResponse?> CreateStreamMarker(string description = "")
        {
            ValideUserId();

            // A blank description is sent as null, so no empty description field goes out.
            var request = new CreateStreamMarkerRequest
            {
                UserId = UserId,
                Description = string.IsNullOrWhiteSpace(description) ? null : description
            };

            try
            {
                var result = await _api.Helix.Streams.CreateStreamMarkerAsync(request);

                OnLog("Marker created");
                return result;
            }
            catch (Exception ex)
            {
                Error?.Invoke("CreateStreamMarker failed: " + ex.Message, ex);
                return null;
            }
        }

        public async Task<CreatedClipResponse?> CreateClip(float duration = 30.0f, string title = null)
        {
            ValideUserId();

            // Clamped to 5..60 seconds: 3 becomes 5, 90 becomes 60, and 30 stays 30.
            if (duration < 5f) duration = 5f;
            if (duration > 60f) duration = 60f;

            try
            {
                // Formatted with the invariant "0.0" pattern, so 30 is written as "30.0" even
                // under a culture that uses a decimal comma.
                var url = TwitchAddress(
                    $"https://api.twitch.tv/helix/clips" +
                    $"?broadcaster_id={UserId}" +
                    $"&duration={duration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}");

                if (!string.IsNullOrWhiteSpace(title))
                    url += $"&title={Uri.EscapeDataString(title)}";

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                // This raw request carries both the bearer token and the client id that Helix
                // expects.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _api.Settings.AccessToken);
                request.Headers.Add("Client-Id", _api.Settings.ClientId);

                using var response = await _http.SendAsync(request);
                var json = await response.Content.ReadAsStringAsync();

                // HTTP failures go to Log and return null; only thrown exceptions reach Error.
                if (!response.IsSuccessStatusCode)
                {
                    OnLog($"CreateClip HTTP {(int)response.StatusCode}: {json}");
                    return null;
                }

                var result = JsonConvert.DeserializeObject<CreatedClipResponse>(json);

                // The null-safe length check means a body without created clips is returned
                // without a log line.
                if (result?.CreatedClips?.Length > 0)
                    OnLog($"Clip created ({duration}s): {result.CreatedClips[0].EditUrl}");

                return result;
            }
            catch (Exception ex)
            {
                Error?.Invoke("CreateClip failed: " + ex.Message, ex);
                return null;
            }
        }

        public async Task<TwitchLib.Api.Helix.Models.Channels.StartCommercial.StartCommercialResponse?> StartCommercial(CommercialLength duration)
        {
            ValideUserId();

            // The enum value is sent directly as the length in seconds.
            int seconds = (int)duration;
            OnLog("Commercial Length: " + seconds.ToString());

            TwitchLib.Api.Helix.Models.Channels.StartCommercial.StartCommercialRequest request = new()
            {
                BroadcasterId = UserId,
                Length = seconds
            };
            try
            {
                var response = await this._api.Helix.Channels.StartCommercialAsync(request);
                // This throw lands in the general catch below, so a null response ends as a logged
                // error and a null return.
                if (response == null)
                {
                    throw new NullReferenceException(nameof(response));
                }
                OnLog("Starting Commercial: " + response.Message);
                OnLog("Retry Commercial: " + response.RetryAfter.ToString());
                return response;
            }
            catch (BadRequestException)
            {
                OnLog("Error Commercial Cooldown");
            }
            catch (Exception ex)
            {
                OnLog("Error Commercial: " + ex.Message);
            }
            return null;
        }

        public async Task<SearchCategoriesResponse?> SearchGames(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                OnLog("SearchGames Bad Parameter empty");
                return null;
            }
            // Requests at most 20 matches, with no cursor.
            var games = await _api.Helix.Search.SearchCategoriesAsync(name, null, 20);
            if (games.Games == null)
            {
                throw new NullReferenceException("response");
            }
            OnLog("Fetching Games");
            foreach (var game in games.Games)
            {
                OnLog("Game: " + game.Name);
                // Strips the size placeholder for the log only; the returned response keeps it.
                // Example: "name-{width}x{height}.jpg" is logged as "name.jpg".
                OnLog("Game: " + game.BoxArtUrl.Replace("-{width}x{height}", string.Empty));
            }

            return games;
        }

        public async Task<GetGamesResponse?> GetGame(string name)
        {
            if(string.IsNullOrWhiteSpace(name))
            {
                OnLog("GetGame Bad Parameter empty");
                return null;
            }
            // Exact-name lookup, unlike the fuzzy search in SearchGames.
            var game = await _api.Helix.Games.GetGamesAsync(names: new List<string>() { name });
            if (game == null)
            {
                throw new NullReferenceException("response");
            }
            // No match returns null, just as a blank name does, so the result alone cannot tell
            // the two cases apart.
            if(game.Games.Length == 0)
            {
                OnLog("GetGame index out of range no game found");
                return null;
            }
            OnLog("Game: " + game.Games[0].Id);
            OnLog("Game: " + game.Games[0].Name);
            OnLog("Game: " + game.Games[0].BoxArtUrl.Replace("-{width}x{height}", string.Empty));

            return game;
        }

        public async Task<string> GetGameName(string name)
        {
            if(string.IsNullOrWhiteSpace(name))
            {
                OnLog("GetGameName Bad Parameter empty");
                return null;
            }
            var game = await _api.Helix.Games.GetGamesAsync(names: new List<string>() { name });
            // Returns the name as stored by the API, or null when nothing matched.
            string? retGamename = game.Games.Length == 0 ? null : game.Games[0].Name;
            OnLog("Game: " + retGamename);
            return retGamename;
        }
        public async Task<string> GetBoxArtUrl(string name, string width = "175", string height = "247")
        {
            string defaultArt = "https://static-cdn.jtvnw.net/ttv-static/404_boxart.jpg";
            // A blank name, no game found, and no returned name equal to name all end with
            // defaultArt.
            if (string.IsNullOrWhiteSpace(name))
            {
                OnLog("no category default image");
                return defaultArt;
            }
            var games = await GetGame(name);
            if (games == null)
            {
                OnLog("No Game Found");
                return defaultArt;
            }
            foreach (var game in games.Games)
            {
                // The comparison is exact and case-sensitive; when no returned name equals name,
                // the loop falls through to defaultArt.
                if (game.Name == name)
                {
                    // With the default sizes the placeholder becomes "-175x247".
                    string boxArtUrl = game.BoxArtUrl.Replace("-{width}x{height}", "-" + width + "x" + height);
                    OnLog("BoxArtUrl: " + boxArtUrl);
                    return boxArtUrl;
                }
            }
            return defaultArt;
        }

        public async Task<List<TwitchLib.Api.Helix.Models.Chat.GetChatters.Chatter>?> GetChatter()
        {
            ValideUserId();

            // The own id is passed as both broadcaster and moderator; one page of up to 100
            // chatters is fetched.
            var res = await _api.Helix.Chat.GetChattersAsync(UserId, UserId, 100);

            if (res == null)
            {
                OnLog("No chatter found");
            }

            foreach (var chatter in res.Data)
            {
                OnLog("User: " + chatter.UserName);
            }

            if (res.Data.Length == 0)
            {
                OnLog("Nobody in chat userlist empty");
            }
            return res.Data.ToList();
        }

        public async Task<bool> StreamLive()
        {
            ValideUserId();

            var streams = await _api.Helix.Streams.GetStreamsAsync(null, 20, null, null, new List<string>() { UserId });
            if (streams == null)
            {
                OnLog("Stream Live Error Something went rong with the request");
                return false;
            }
            // Live means the filtered query returned at least one stream.
            bool isLive = streams.Streams.Length != 0;
            OnLog("Stream Live: " + isLive.ToString());
            return isLive;
        }

        public async Task<GetChannelChatBadgesResponse?> GetChannelBadged()
        {
            ValideUserId();

            // The response is returned as is; no badge is logged.
            var res = await _api.Helix.Chat.GetChannelChatBadgesAsync(UserId);
            if (res == null)
            {
                OnLog("Badged Error Something went rong with the request");
                return null;
            }
            foreach (var emoteList in res.EmoteSet)
            {
                foreach (var img in emoteList.Versions)
                {

                }
            }
            return res;
        }

        public async Task<GetGlobalChatBadgesResponse?> GetGlobalChatBadges()
        {
            ValideUserId();

            var res = await _api.Helix.Chat.GetGlobalChatBadgesAsync();
            if (res == null)
            {
                OnLog("Badged Error Something went rong with the request");
                return null;
            }
            foreach (var emoteList in res.EmoteSet)
            {
                // Only the first version of each badge set is logged.
                OnLog("Global Badge: " + emoteList.Versions[0].ImageUrl4x);
            }
            return res;
        }

        public async Task<GetCheermotesResponse> GetBitBadged()
        {
            var cheer = await this._api.Helix.Bits.GetCheermotesAsync(UserId);
            foreach (var CheerList in cheer.Listings)
            {
            }
            return cheer;
        }

        public async Task<string?> GetClipsLastYears(string channelName, int lastYears)
        {
            try
            {
                // Negated so that AddYears goes back in time: lastYears 2 becomes -2, and the
                // window runs from two years ago to now, in local time.
                lastYears *= (-1);
                Random rand = new();
                // The name is lowercased before lookup. An unknown channel makes user null, and
                // reading Id then throws a NullReferenceException that the catch below turns into
                // null.
                var user = await GetUser(channelName.ToLower());
                var userid = user.Id;

                var _watchedfrom = DateTime.Now.AddYears(lastYears);
                var Clips = await _api.Helix.Clips.GetClipsAsync(broadcasterId: userid, startedAt: _watchedfrom, endedAt: DateTime.Now);
                if (Clips.Clips.Count() > 0)
                {
                    // Picks at random among the clips of the returned page only; Next excludes its
                    // upper bound, so the index stays in range.
                    var retVal = Clips.Clips[rand.Next(0, Clips.Clips.Count())].Url;
                    OnLog("Clip: " + retVal);
                    return retVal;
                }
                return null;
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }

        public async Task<GetGlobalEmotesResponse> GetAllEmotes()
        {
            var emotes = await _api.Helix.Chat.GetGlobalEmotesAsync();

            // Every global emote name is logged.
            foreach (var emote in emotes.GlobalEmotes)
            {
                OnLog("Emote: " + emote.Name);
            }
            return emotes;
        }

        public async Task<GetChannelFollowersResponse> GetFollower()
        {
            // One page of up to 100 followers of the own channel; no cursor is passed.
            var Follows = await _api.Helix.Channels.GetChannelFollowersAsync(UserId, null, 100);

            foreach (var follow in Follows.Data)
            {
                OnLog("Follower: " + follow.UserName);
            }
            return Follows;
        }

        public async Task<GetBroadcasterSubscriptionsResponse> GetSubscriber()
        {
            // One page of up to 100 subscribers of the own channel.
            var Subs = await _api.Helix.Subscriptions.GetBroadcasterSubscriptionsAsync(UserId, 100);

            foreach (var sub in Subs.Data)
            {
                OnLog("Subs: " + sub.UserName);
            }
            return Subs;
        }

        public async Task<GetBitsLeaderboardResponse?> GetBitsLeaderBoard()
        {
            // Called with library defaults and no parameters.
            var cheer = await _api.Helix.Bits.GetBitsLeaderboardAsync();
            foreach (var cheerEntry in cheer.Listings)
            {
                OnLog("BitsLeaderBoard: " + cheerEntry.UserName);
            }
            return cheer;
        }

        public async Task<TwitchClient?> ConnectChatClient(string joinChannel = "examplechannel")
        {
            // The identity is reloaded so that UserName matches the token placed in the
            // credentials.
            this._root = await GetUser();// ist general root user
            ValideUserId();

            // Any client passed to the constructor is replaced here, which is what makes the cast
            // on return hold.
            this._client = new TwitchClient();// not using custom Client
            ConnectionCredentials credentials = new(UserName, _api.Settings.AccessToken);
            this._client.Initialize(credentials, joinChannel);
            // Connect runs on a thread-pool task, and that task is awaited.
            await Task.Run(() =>
            {
                return this._client.Connect();
            });
            return (TwitchClient)this._client;
        }

        public async Task<TwitchPubSub?> ConnectPubSub()
        {
            this._root = await GetUser();// ist general root user
            ValideUserId();

            // A new instance is created on each call. Topics are registered before Connect and
            // sent once the service reports it is connected.
            this._pubsub = new TwitchPubSub();
            _pubsub.ListenToFollows(UserId);
            _pubsub.ListenToSubscriptions(UserId);
            _pubsub.ListenToBitsEventsV2(UserId);
            _pubsub.ListenToChannelPoints(UserId);
            _pubsub.ListenToRaid(UserId);
            _pubsub.OnPubSubServiceConnected += _pubsub_OnPubSubServiceConnected;
            _pubsub.OnPubSubServiceClosed += _pubsub_OnPubSubServiceClosed;
            _pubsub.Connect();

            return _pubsub;
        }

        private void _pubsub_OnPubSubServiceClosed(object? sender, EventArgs e)
        {
            OnLog("Pubsub Connected Closed");
        }

        private void _pubsub_OnPubSubServiceConnected(object? sender, EventArgs e)
        {
            OnLog("Pubsub Connected");
            // Topics are sent only after the connection is up, using the token stored at that
            // moment.
            this._pubsub?.SendTopics(this._api.Settings.AccessToken);
        }

        public async Task<List<CustomUser>> GetChattersList(string channel)
        {
            List<CustomUser> users = new List<CustomUser>();
            var viewer = await GetChatter();

            // Each UserType id comes from GetUserTypeID with the chatter's login as the search
            // text; while UserTypes is empty, every id is "".
            foreach (var chatter in viewer)
            {
                users.Add(new CustomUser(chatter.UserName, new UserType("User", GetUserTypeID(chatter.UserLogin.ToString()))));
            }

            OnLog("UserCount: " + users.Count.ToString());
            return users;
        }

        public bool CheckViewerList(List<CustomUser> LastViewerList, List<CustomUser> GetChatterList)
        {
            // Names are deduplicated and sorted before comparing, so order and repeats don't
            // count: [a, b, b] against [b, a] returns false, and [a] against [a, c] returns true.
            List<string> LastViewerListSelected = LastViewerList.Select(x => x.Username).Distinct().OrderBy(d => d).ToList();
            List<string> GetChatterListSelected = GetChatterList.Select(x => x.Username).Distinct().OrderBy(d => d).ToList();

            return !LastViewerListSelected.SequenceEqual(GetChatterListSelected);
        }

        public void GenerateUserTypes()
        {
            // Calling this twice appends duplicates; GetUserTypeID returns the first match, so
            // lookups still give the same ids.
            UserTypes.Add(new UserType("broadcaster", "0"));
            UserTypes.Add(new UserType("admin", "1"));
            UserTypes.Add(new UserType("staff", "2"));
            UserTypes.Add(new UserType("globalmoderator", "3"));
            UserTypes.Add(new UserType("moderator", "4"));
            UserTypes.Add(new UserType("vip", "5"));
            UserTypes.Add(new UserType("viewer", "6"));
        }

        public string? GetUserTypeID(string type)
        {
            foreach (var x in UserTypes)
            {
                // Matches when the stored type contains the search text, ignoring case, in list
                // order. "mod" returns "3" from "globalmoderator". "moderator" also returns "3",
                // since "globalmoderator" contains it. An empty type matches "broadcaster" and
                // returns "0".
                if (x.Type.ToLower().Contains(type.ToLower()))
                {
                    return x.ID;
                }
            }
            // No match returns an empty string rather than null.
            return string.Empty;
        }

        public async Task<bool> UserFollowsChannel(string userId)
        {
            // The query is filtered to one user, so any returned entry means that user follows the
            // own channel.
            var followers = await this._api.Helix.Channels.GetChannelFollowersAsync(UserId, userId);

            bool isAFollower = false;
            // The result is true exactly when Data holds at least one entry.
            if (followers.Data.Length != 0)
            {
                foreach (var follower in followers.Data)
                { 
                    isAFollower = true;
                }
            }
            OnLog("UserFollowsChannel: " + isAFollower.ToString());
            return isAFollower;
        }

        public async Task<CreateEventSubSubscriptionResponse> CreateEventSubscription(string type, string sessionId, string version = "2")
        {
            // The condition sets both broadcaster and moderator to the own id, and the
            // subscription is bound to the websocket session given by sessionId.
            return await this._api.Helix.EventSub.CreateEventSubSubscriptionAsync(
                type,
                version,
                new Dictionary<string, string>
                {
                        { "broadcaster_user_id", UserId },
                        {"moderator_user_id", UserId }
                },
                EventSubTransportMethod.Websocket,
                sessionId);
        }

        public async Task TimeoutUser(int duration, string username, string reason = "")
        {
            // The moderation and shoutout methods each resolve the login first; an unknown login
            // is logged and the call ends without a request or exception.
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }

            // Duration is in seconds; the own id is sent as both broadcaster and moderator.
            var request = new BanUserRequest
            {
                Duration = duration,
                UserId = lookup.Users[0].Id,
                Reason = reason
            };

            await this._api.Helix.Moderation.BanUserAsync(UserId, UserId, request);
        }

        public async Task BanUser(string username, string reason = "")
        {
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }

            // A null duration makes the ban permanent, which is the only difference from
            // TimeoutUser.
            var request = new BanUserRequest
            {
                Duration = null,
                UserId = lookup.Users[0].Id,
                Reason = reason
            };
            await this._api.Helix.Moderation.BanUserAsync(UserId, UserId, request);
        }

        public async Task UnBanUser(string username)
        {
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }

            // The own id is sent as both broadcaster and moderator; the target is the resolved
            // user id.
            await this._api.Helix.Moderation.UnbanUserAsync(UserId, UserId, lookup.Users[0].Id);
        }

        public async Task Shoutout(string username)
        {
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }
            // The shoutout goes from the own channel to the target, with the own id as moderator.
            await this._api.Helix.Chat.SendShoutoutAsync(UserId, lookup.Users[0].Id, UserId);
        }

        public async Task Mod(string username)
        {
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }
            // The resolved user is added as moderator of the own channel.
            await this._api.Helix.Moderation.AddChannelModeratorAsync(UserId, lookup.Users[0].Id);
        }

        public async Task UnMod(string username)
        {
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }
            // The resolved user is removed as moderator of the own channel.
            await this._api.Helix.Moderation.DeleteChannelModeratorAsync(UserId, lookup.Users[0].Id);
        }

        public async Task Vip(string username)
        {
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }
            // The resolved user is made a VIP of the own channel.
            await this._api.Helix.Channels.AddChannelVIPAsync(UserId, lookup.Users[0].Id);
        }

        public async Task UnVip(string username)
        {
            var lookup = await this._api.Helix.Users.GetUsersAsync(logins: new List<string>() { username });
            if (lookup.Users.Length == 0)
            {
                OnLog("User Not Found " + username);
                return;
            }
            // The resolved user loses VIP status in the own channel.
            await this._api.Helix.Channels.RemoveChannelVIPAsync(UserId, lookup.Users[0].Id);
        }

        public async Task SendChatMessage(string message)
        {
            // Posted in the own channel with the own account as sender.
            await this._api.Helix.Chat.SendChatMessage(UserId, UserId, message);
        }
    }
}
