/*
 * Sends HTTP requests to the backend at ApiBase and turns the responses into typed results.
 * Requests go one of three ways: PostJsonRawAsync goes through SendAuthorizedAsync, which gets a
 * bearer JWT from EnsureJwtAsync and retries once on 401; three methods use PostWithRetryAsync,
 * which retries once on a connection failure; and the rest post or get directly with no retry. The
 * JWT cache fields are shared by every authorized call. SetTwitchAccessToken and
 * ClearTwitchAccessToken reset that cache, and the Twitch token they store decides which exchange
 * endpoint the Auto mode uses. Most public methods log errors and return null, default or -1
 * instead of throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Logging;
using Twitch_Switch.TokenGenerator;
using Twitch_Switch_Admin.Model;
using Newtonsoft.Json;

namespace Twitch_Switch.Twitch
{
    /// <summary>
    /// HTTP transport for talking to the Twitch Switch API.
    /// </summary>
    public class ApiClient : IApiClient
    {
        private readonly Twitch_Switch.Logging.ILoggerService _log;
        /// <summary>
        /// Used only for its AccessToken, which GetGoLiveNotificationAsync sends as the
        /// Authorization header.
        /// </summary>
        private readonly Twitch_Switch.AppSettings.ISettingsService _settings;

        /// <summary>
        /// Passed through Helper.ServerAddress.Backend to form ApiBase, which is the prefix of
        /// every endpoint path except the absolute URL given to GetGoLiveNotificationAsync.
        /// </summary>
        public const string BaseUrl = "https://backend.example/api";

        /// <summary>
        /// Sent in the body of the auth/app-token exchange as the AppSecret field.
        /// </summary>
        private const string AppSecret = "YOUR_APP_SECRET";

        /// <summary>
        /// Static, so all ApiClient instances share it; authorization is set on each
        /// HttpRequestMessage rather than on the client's default headers.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// A cached JWT is treated as expired this long before its real expiry, e.g. with expiry at
        /// 12:00:00 UTC, at 11:58:30 UtcNow plus 2 minutes is 12:00:30, which is not earlier, so a
        /// new exchange runs.
        /// </summary>
        private static readonly TimeSpan JwtRenewBuffer = TimeSpan.FromMinutes(2);

        // Cached JWT and its expiry. Refreshed on first call, on expiry, or when a
        // request returns 401 unexpectedly.
        private readonly SemaphoreSlim _jwtLock = new(1, 1);
        /// <summary>
        /// Null until the first successful exchange and after any failed one, which makes
        /// CacheValid false.
        /// </summary>
        private string _jwt;
        private DateTime _jwtExpiresUtc;
        /// <summary>
        /// Records which resolved mode produced _jwt; ResolveMode never returns Auto, so this
        /// initial value never matches and a mode change always forces a new exchange.
        /// </summary>
        private JwtAuthMode _jwtMode = JwtAuthMode.Auto;

        // Twitch user token for JWT exchange.
        private string _twitchAccessToken;

        /// <summary>
        /// API origin. Same value used for every JWT auth call.
        /// Source of truth: <see cref="BaseUrl"/>.
        /// </summary>
        public string ApiBase => Helper.ServerAddress.Backend(BaseUrl);

        public ApiClient(Twitch_Switch.Logging.ILoggerService log,
                         Twitch_Switch.AppSettings.ISettingsService settings)
        {
            _log = log;
            _settings = settings;
        }

        /// <summary>
        /// Store the Twitch OAuth token and drop the cached JWT so the next
        /// authenticated call exchanges the Twitch token for a user-bound JWT.
        /// </summary>
        public void SetTwitchAccessToken(string twitchAccessToken)
        {
            // Null or whitespace input is ignored, so the previous token and the cached JWT both
            // stay in place.
            if (string.IsNullOrWhiteSpace(twitchAccessToken)) return;
            _twitchAccessToken = twitchAccessToken;
            // Invalidate cached app-token JWT so the next authenticated call
            // resolves TwitchToken mode instead of the stale bearer.
            _jwt = null;
            _jwtExpiresUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Wipe the cached Twitch token and JWT. Call on logout so a subsequent
        /// authenticated call falls back to AppToken mode instead of reusing the
        /// stale user-bound JWT.
        /// </summary>
        public void ClearTwitchAccessToken()
        {
            // After this, ResolveMode maps Auto to AppToken, so the next authorized call exchanges
            // the app secret.
            _twitchAccessToken = null;
            _jwt = null;
            _jwtExpiresUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Ensure a JWT is available in the cache, running the auth exchange if
        /// necessary. Returns the bearer string or null on failure.
        /// </summary>
        private async Task<string> EnsureJwtAsync(JwtAuthMode mode, bool forceRefresh = false)
        {
            var resolved = ResolveMode(mode);
            // An explicit TwitchToken request with no stored token fails without a network call,
            // and SendAuthorizedAsync then returns its synthesized 503.
            if (resolved == JwtAuthMode.TwitchToken && string.IsNullOrEmpty(_twitchAccessToken))
            {
                _log.Log("ApiClient: TwitchToken mode requested but no twitch access token");
                return null;
            }

            // Lock-free fast path for the common case of a still-valid token of the same mode.
            if (!forceRefresh && CacheValid(resolved)) return _jwt;

            // Serializes exchanges so that concurrent callers finding an expired cache make a
            // single POST; the waiting callers then return through the re-check below.
            await _jwtLock.WaitAsync();
            try
            {
                // Re-check after acquiring the lock — a concurrent caller may
                // have just refreshed.
                if (!forceRefresh && CacheValid(resolved)) return _jwt;

                // Picks the endpoint and body by mode; for AppToken the device id is the machine
                // name, or a new GUID when that is null.
                var (path, content) = resolved == JwtAuthMode.TwitchToken
                    ? ("auth/twitch-token", JsonContent(new TwitchTokenAuthRequest(_twitchAccessToken)))
                    : (
                        "auth/app-token",
                        JsonContent(new AppTokenRequest(
                            AppSecret: AppSecret,
                            DeviceId: Environment.MachineName ?? Guid.NewGuid().ToString()))
                    );

                // The exchange itself is posted without a bearer header.
                var response = await _http.PostAsync($"{ApiBase}/{path}", content);
                // Only _jwt is cleared; the old expiry and mode are left alone, but a null _jwt
                // already makes CacheValid false.
                if (!response.IsSuccessStatusCode)
                {
                    _log.Log($"ApiClient: {path} failed {response.StatusCode}");
                    _jwt = null;
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync();
                // Both exchange endpoints are read with the same response shape.
                var result = JsonConvert.DeserializeObject<AppTokenResponse>(body);
                if (result is null || string.IsNullOrEmpty(result.Token))
                {
                    _log.Log($"ApiClient: {path} response empty");
                    _jwt = null;
                    return null;
                }

                _jwt = result.Token;
                // Converted to UTC so CacheValid can compare it with DateTime.UtcNow; a value
                // whose Kind is not Utc is treated as local time.
                _jwtExpiresUtc = result.ExpiresAt.ToUniversalTime();
                _jwtMode = resolved;
                return _jwt;
            }
            catch (Exception ex)
            {
                // Network and JSON errors end up here as a null result; the finally block still
                // releases the lock.
                _log.LogError("ApiClient.EnsureJwtAsync", ex);
                return null;
            }
            finally
            {
                _jwtLock.Release();
            }
        }

        /// <summary>
        /// Maps Auto to TwitchToken when a Twitch token is stored and to AppToken otherwise; every
        /// other mode is passed through unchanged.
        /// </summary>
        private JwtAuthMode ResolveMode(JwtAuthMode mode)
        {
            if (mode != JwtAuthMode.Auto) return mode;
            return string.IsNullOrEmpty(_twitchAccessToken) ? JwtAuthMode.AppToken : JwtAuthMode.TwitchToken;
        }

        /// <summary>
        /// Valid only when a token exists, was issued for the same resolved mode, and has more than
        /// JwtRenewBuffer left.
        /// </summary>
        private bool CacheValid(JwtAuthMode resolved) =>
            !string.IsNullOrEmpty(_jwt)
            && _jwtMode == resolved
            && DateTime.UtcNow + JwtRenewBuffer < _jwtExpiresUtc;

        /// <summary>
        /// POST <paramref name="endpoint"/> with a fresh JWT bearer. On 401,
        /// refresh and retry once.
        /// </summary>
        private async Task<HttpResponseMessage> SendAuthorizedAsync(
            string endpoint,
            Func<HttpContent> contentFactory,
            JwtAuthMode mode)
        {
            // Exceptions thrown while sending are not caught in this method and reach the caller;
            // failures to get a JWT come back as the 503 from JwtUnavailable instead.
            var jwt = await EnsureJwtAsync(mode);
            if (string.IsNullOrEmpty(jwt)) return JwtUnavailable(endpoint);

            // contentFactory builds a new body for each attempt, so the retry never reuses the
            // first request's content object.
            var response = await SendOnce(endpoint, contentFactory(), jwt);
            // Every status other than 401, failures included, is returned as-is for the caller to
            // inspect.
            if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized) return response;

            // Token rejected. Drop the cache, fetch a fresh JWT, retry once.
            response.Dispose();
            // forceRefresh skips both cache checks, so a new exchange runs even if another caller
            // has just refreshed.
            jwt = await EnsureJwtAsync(mode, forceRefresh: true);
            if (string.IsNullOrEmpty(jwt)) return JwtUnavailable(endpoint);

            // A second 401 is returned to the caller; there is no further retry.
            return await SendOnce(endpoint, contentFactory(), jwt);
        }

        /// <summary>
        /// Produces a 503 with empty content so callers can treat a missing JWT like any other
        /// failed response; no request has been sent.
        /// </summary>
        private HttpResponseMessage JwtUnavailable(string endpoint)
        {
            _log.Log($"ApiClient: {endpoint} aborted, JWT acquisition failed");
            return new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)
            {
                ReasonPhrase = "JWT acquisition failed",
                Content = new StringContent(string.Empty)
            };
        }

        private async Task<HttpResponseMessage> SendOnce(string endpoint, HttpContent content, string jwt)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/{endpoint}")
            {
                Content = content
            };
            // Callers in this class pass only a non-empty JWT, so this header is set on every
            // request they send.
            if (!string.IsNullOrEmpty(jwt))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            return await _http.SendAsync(request);
        }

        private static StringContent JsonContent(object value) =>
            new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        // ---- POST /auth/app-token ----

        /// <summary>
        /// Exchange the embedded app password for a short-lived JWT.
        /// </summary>
        private record AppTokenRequest(string AppSecret, string DeviceId);

        /// <summary>
        /// Body for auth/twitch-token: the stored Twitch access token as AccessToken.
        /// </summary>
        private record TwitchTokenAuthRequest(string AccessToken);

        /// <summary>Response shape of the token endpoints.</summary>
        private record AppTokenResponse(string Token, DateTime ExpiresAt);

        // ---- Helpers ----

        /// <summary>
        /// Single retry on transient network failure after a 1s delay.
        /// Non-network exceptions are rethrown to the caller for the outer
        /// handler to log + null-return.
        /// </summary>
        private async Task<HttpResponseMessage> PostWithRetryAsync(
            string endpoint,
            Func<HttpContent> contentFactory)
        {
            // Only HttpRequestException triggers the retry; an HTTP error status is not an
            // exception here, so it is returned without a retry.
            try
            {
                return await _http.PostAsync($"{ApiBase}/{endpoint}", contentFactory());
            }
            catch (HttpRequestException httpEx)
            {
                _log.Log($"ApiClient: {endpoint} connection failed ({httpEx.Message}), retrying once");
                await Task.Delay(TimeSpan.FromSeconds(1));
                // If the second attempt also throws, the exception reaches the calling method's
                // catch block.
                return await _http.PostAsync($"{ApiBase}/{endpoint}", contentFactory());
            }
        }

        /// <summary>
        /// The body is a JSON string that holds JSON, so it is decoded twice, e.g. "\"[{...}]\""
        /// becomes "[{...}]" and then the collection; any failure returns null.
        /// </summary>
        public async Task<ObservableCollection<User>> GetLiveStreamUsersAsync(string endpoint)
        {
            try
            {
                var response = await PostWithRetryAsync(endpoint, () =>
                    new StringContent("", Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var inner = JsonConvert.DeserializeObject<string>(json);
                return JsonConvert.DeserializeObject<ObservableCollection<User>>(inner);
            }
            catch (Exception ex)
            {
                _log.LogError("ApiClient.GetLiveStreamUsersAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Decoded twice like the user list, e.g. "\"5\"" becomes "5" and then 5; -1 means the call
        /// or the parse failed.
        /// </summary>
        public async Task<int> GetUserOnlineAsync(string endpoint)
        {
            try
            {
                var response = await PostWithRetryAsync(endpoint, () =>
                    new StringContent("", Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var inner = JsonConvert.DeserializeObject<string>(json);
                return JsonConvert.DeserializeObject<int>(inner);
            }
            catch (Exception ex)
            {
                _log.LogError("ApiClient.GetUserOnlineAsync", ex);
                return -1;
            }
        }

        /// <summary>
        /// Posts the user wrapped as {"user": {...}} and decodes the reply twice; returns
        /// default(TResp) on any failure.
        /// </summary>
        public async Task<TResp> AddUserAsync<TResp>(User user, string endpoint)
        {
            try
            {
                var response = await PostWithRetryAsync(endpoint, () =>
                    JsonContent(new { user }));
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var inner = JsonConvert.DeserializeObject<string>(json);
                return JsonConvert.DeserializeObject<TResp>(inner);
            }
            catch (Exception ex)
            {
                _log.LogError("ApiClient.AddUserAsync", ex);
                return default;
            }
        }

        /// <summary>
        /// Not routed through JWT: calls the given URL directly with the Twitch
        /// client id and the stored access token.
        /// </summary>
        public async Task<T> GetGoLiveNotificationAsync<T>(string url)
        {
            try
            {
                // The url is used as given, without ApiBase, and is sent as a GET without a JWT.
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("Client-ID", Models.ClientID.ID);
                // Added without validation, so the stored value is sent exactly as it is,
                // including any scheme prefix it has or lacks.
                request.Headers.TryAddWithoutValidation("Authorization", _settings.AccessToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.twitchtv.v5+json"));
                var response = await _http.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                _log.LogError("ApiClient.GetGoLiveNotificationAsync", ex);
                return default;
            }
        }

        /// <summary>
        /// Posts an empty JSON body once, with no auth and no retry, and decodes the reply once,
        /// unlike the double-decoded methods above.
        /// </summary>
        public async Task<T> PostJsonAsync<T>(string endpoint)
        {
            try
            {
                var response = await _http.PostAsync($"{ApiBase}/{endpoint}",
                    new StringContent("", Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                _log.LogError($"ApiClient.PostJsonAsync {endpoint}", ex);
                return default;
            }
        }

        /// <summary>
        /// Auto mode uses the Twitch exchange when a Twitch token is stored and the app exchange
        /// otherwise.
        /// </summary>
        public Task<HttpResponseMessage> PostJsonRawAsync(string endpoint, object body)
            => PostJsonRawAsync(endpoint, body, JwtAuthMode.Auto);

        public Task<HttpResponseMessage> PostJsonRawAsync(string endpoint, object body, JwtAuthMode mode)
            => SendAuthorizedAsync(endpoint, () => JsonContent(body), mode);

        public async Task<T> GetLastClickCountAsync<T>(int id, string endpoint)
        {
            try
            {
                // The body is {"teilnehmer_id": id}; the reply is decoded once, and any failure
                // returns default.
                var response = await _http.PostAsync($"{ApiBase}/{endpoint}",
                    JsonContent(new { teilnehmer_id = id }));
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                _log.LogError($"ApiClient.GetLastClickCountAsync {endpoint}", ex);
                return default;
            }
        }

        /// <summary>
        /// A null clicks is serialized as a JSON null rather than left out; failures are only
        /// logged, so the caller cannot tell whether the count was sent.
        /// </summary>
        public async Task CountUpAsync(int id, int? clicks, string endpoint)
        {
            try
            {
                var response = await _http.PostAsync($"{ApiBase}/{endpoint}",
                    JsonContent(new { teilnehmer_id = id, clicks }));
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _log.LogError($"ApiClient.CountUpAsync {endpoint}", ex);
            }
        }
    }
}
