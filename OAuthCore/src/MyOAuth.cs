/*
 * Obtains and maintains a Twitch user access token. Run opens the authorize page in the browser,
 * waits on a local HttpListener for the redirect carrying a code, and trades that code for a
 * token; the constructors instead either refresh a stored refresh token or adopt and validate a
 * given token. Every assignment through the AccessToken property notifies the new-token callback,
 * stops the listener and restarts a ten-minute timer. Each timer tick calls RefreshToken, which
 * validates the current token and refreshes it when 1200 seconds or less are left or the check
 * fails. Progress and failures go out through the Log and Error events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace OAuth.Core
{
    public class MyOAuth : IOAuth
    {
        /// <summary>
        /// Always bound to the SendResponse(string) overload in Init; Run calls it to build the
        /// page returned to the browser.
        /// </summary>
        private Func<string, string> _responseMethod;
        private string _client_ID;
        private string _client_Secret;
        /// <summary>
        /// Scopes joined with '+' by Init and spliced unencoded into _oAuthUrl.
        /// </summary>
        private string _scopes;
        private string _oAuthUrl;
        private string _responseUrl;
        /// <summary>
        /// Created disabled in both constructors and armed by StartTimer; its callback is
        /// RefreshToken.
        /// </summary>
        private readonly Timer _validateTokenTimer;
        private AccessTokenObject _accessToken;

        /// <summary>
        /// Private events assigned straight from constructor arguments, so each holds whatever
        /// delegate was passed, possibly null, which the ?.Invoke calls tolerate.
        /// </summary>
        private event Action<AccessTokenObject> _newToken;
        private event Action<AccessTokenObject> _validToken;
        public event Action<string> Error;
        public event Action<string> Log;
        /// <summary>
        /// Setting this is how every new token takes effect: the callback sees it first, then Stop
        /// shuts the listener down if it is running, and StartTimer restarts the ten-minute
        /// validation countdown.
        /// </summary>
        private AccessTokenObject AccessToken
        {
            get => _accessToken;
            set
            {
                _accessToken = value;
                _newToken?.Invoke(value);
                Stop();
                StartTimer();
            }
        }
        #region Main Code

        /// <summary>
        /// One listener per instance; Run adds its only prefix, which names the same address as the
        /// redirect_uri in _oAuthUrl and PostToken.
        /// </summary>
        private HttpListener _listener = new HttpListener();

        /// <summary>
        /// Refresh-token constructor: the timer stays disabled until a token arrives; a non-empty
        /// refresh token is exchanged in the background, and on success the AccessToken setter
        /// hands the token to newToken and arms the timer.
        /// </summary>
        public MyOAuth(List<string> scopes, string client_id, string client_secret, string refreshToken, string responseUrl, Action<AccessTokenObject> newToken)
        {
            _newToken = newToken;
            Init(scopes, client_id, client_secret, responseUrl);
            // The state argument captures AccessToken as it is at this point; RefreshToken ignores
            // it and reads the property on each tick.
            _validateTokenTimer = new Timer(RefreshToken, AccessToken, Timeout.Infinite, Timeout.Infinite);
            // Only an exact empty string skips the refresh; null passes this check and is sent as
            // an empty refresh_token.
            if (refreshToken == string.Empty)
            {
                return;
            }
            // Fire-and-forget: the constructor returns before the refresh finishes, so newToken
            // may fire on a pool thread after construction.
            Task.Run(async () => await PostRefreshToken(client_id, client_secret, refreshToken));
        }

        /// <summary>
        /// Stored-token constructor: the token is adopted at once, which passes it to newToken
        /// before it is checked, and is then validated in the background.
        /// </summary>
        public MyOAuth(List<string> scopes, string client_id, string client_secret, AccessTokenObject token, Action<AccessTokenObject> newToken, Action<AccessTokenObject> validToken, string responseUrl)
        {
            _newToken = newToken;
            _validToken = validToken;
            // Assigned before the timer is created, so the setter's null-conditional StartTimer
            // does nothing here; the timer is armed only after validation below.
            AccessToken = token;
            Init(scopes, client_id, client_secret, responseUrl);
            _validateTokenTimer = new Timer(RefreshToken, AccessToken, Timeout.Infinite, Timeout.Infinite);
            Task.Run(async () =>
            {
                // ValidateToken may refresh on its own. When it does, the refreshed token reaches
                // newToken through the setter, while validToken below still receives the original
                // token, and a token with 1200 seconds or less left is refreshed yet logged as
                // invalid here.
                if (await ValidateToken(token))
                {
                    _validToken?.Invoke(token);
                    Log?.Invoke("Token is valid");
                    StartTimer();
                }
                else
                {
                    Log?.Invoke("Token is invalid");
                }
            });
        }

        #endregion
        /// <summary>
        /// Ten minutes as both first delay and period, so ticks continue even after a failed check;
        /// calling it again restarts the countdown.
        /// </summary>
        private void StartTimer() => _validateTokenTimer?.Change(TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
        private void StopTimer() => _validateTokenTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        private void Init(List<string> scopes, string client_id, string client_secret, string responseUrl)
        {
            _client_ID = client_id;
            _client_Secret = client_secret;
            var sb = new StringBuilder();
            foreach (var scope in scopes)
            {
                sb.Append(scope);
                sb.Append("+");
            }

            // Drops the trailing '+': [chat:read, chat:edit] builds chat:read+chat:edit+ and
            // becomes chat:read+chat:edit. An empty list leaves length 0, and Remove(-1, 1) throws
            // ArgumentOutOfRangeException.
            _scopes = sb.ToString().Remove(sb.Length - 1, 1);
            // The token exchange requires the same redirect_uri that PostToken sends, and Run
            // listens at that address; response_type=code asks for an authorization code that
            // PostToken later exchanges.
            _oAuthUrl = "https://id.twitch.tv/oauth2/authorize?client_id=" + _client_ID + "&redirect_uri=http://localhost:61324&response_type=code&scope=" + _scopes;
            _responseUrl = responseUrl;
            _responseMethod = SendResponse;
        }

        #region Events

        /// <summary>
        /// Timer callback; being async void, the timer does not wait for it. An invalid result is
        /// only logged, and the timer keeps firing on its period; any refresh has already been
        /// attempted inside ValidateToken.
        /// </summary>
        public async void RefreshToken(object state)
        {
            var token = AccessToken;
            if (await ValidateToken(token))
            {
                Log?.Invoke("Token is valid");
                StartTimer();
            }
            else
            {
                Log?.Invoke("Token is invalid");
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Authorization-code exchange; redirect_uri has to match the one in _oAuthUrl. The status
        /// code is not checked, so an error body is deserialized too, and if it lacks access_token,
        /// Run's Substring throws into Run's catch.
        /// </summary>
        private async Task<AccessTokenObject> PostToken(string code)
        {
            var uri = "https://id.twitch.tv/oauth2/token";
            using var cli = new HttpClient();
            var nvc = new Dictionary<string, string>
            {
                {"client_id", _client_ID ?? ""},
                {"client_secret", _client_Secret ?? ""},
                {"code", code ?? ""},
                {"grant_type", "authorization_code"},
                {"redirect_uri", "http://localhost:61324" }
            };
            var message = await cli.PostAsync(new Uri(uri), new FormUrlEncodedContent(nvc));
            var json = JsonConvert.DeserializeObject<AccessTokenObject>(await message.Content.ReadAsStringAsync());
            Log?.Invoke("New token created....");

            return json;
        }

        /// <summary>
        /// Refresh-token grant. On an error status it reports the server's message through Error
        /// and returns null, leaving AccessToken unchanged. On success it assigns AccessToken, so
        /// the callback, the listener stop and the timer restart all run before the token is
        /// returned.
        /// </summary>
        public async Task<AccessTokenObject> PostRefreshToken(string client_id, string secret, string refresh_token)
        {
            Log?.Invoke("Trying to refresh accesstoken....");
            var uri = "https://id.twitch.tv/oauth2/token";
            using var cli = new HttpClient();
            var nvc = new Dictionary<string, string>
            {
                {"client_id", client_id ?? ""},
                {"client_secret", secret ?? ""},
                {"refresh_token", refresh_token ?? ""},
                {"grant_type", "refresh_token"}
            };
            var message = await cli.PostAsync(new Uri(uri), new FormUrlEncodedContent(nvc));
            var body = await message.Content.ReadAsStringAsync();
            if (!message.IsSuccessStatusCode)
            {
                // A body that deserializes to null leaves only the prefix in the reported text.
                Error?.Invoke("Token refresh failed: " + JsonConvert.DeserializeObject<BadRequest>(body)?.message);
                return null;
            }
            var json = JsonConvert.DeserializeObject<AccessTokenObject>(body);
            Log?.Invoke("Token refreshed....");
            AccessToken = json;

            return json;
        }

        /// <summary>
        /// Asks the validate endpoint about the token and is true only when more than 1200 seconds
        /// remain. With the ten-minute timer, a check that sees 1300 passes and the next one sees
        /// about 700 and refreshes. A null token returns false without refreshing.
        /// </summary>
        private async Task<bool> ValidateToken(AccessTokenObject token)
        {
            if (token == null)
                return false;

            // The blocking HttpWebRequest runs inside Task.Run so the caller can await it. Any
            // failure, including a 401 that GetResponse raises as WebException, is caught and
            // yields an empty string, which DeserializeObject turns into null.
            var validateResult = JsonConvert.DeserializeObject<ValidateTokenResponse>((await Task.Run(() =>
            {
                var result = string.Empty;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create($"https://id.twitch.tv/oauth2/validate");
                    request.Method = "GET";
                    request.ContentType = "application/json";
                    request.Headers.Add("Authorization", $"OAuth {token.access_token}");
                    using (var response = new StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        result = response.ReadToEnd();
                        Log?.Invoke("Token Response: " + true);
                        return result;
                    }
                }
                catch (Exception e)
                {
                    Log?.Invoke("ErrorResponse: " + result + " " + e.Message);

                    return result;
                }
            })));
            var validToken = false;
            // No parsable answer is treated as an invalid token: a refresh is attempted and its
            // result decides. A failed refresh returns null, and null > 1200 on the int? evaluates
            // to false.
            if (validateResult == null)
            {
                var newToken = await PostRefreshToken(_client_ID, _client_Secret, token?.refresh_token);
                token = newToken;
                validToken = token?.expires_in > 1200;
                return validToken;
            }

            validToken = validateResult.expires_in > 1200;
            // Still valid but with 1200 seconds or less left: refresh now, yet return false for
            // this check even if the refresh succeeds; the new token arrives through the setter.
            if (!validToken)
            {
                await PostRefreshToken(_client_ID, _client_Secret, token?.refresh_token);
            }

            return validToken;
        }

        /// <summary>
        /// Check-only variant for a raw token string: the same request and 1200-second threshold,
        /// but no refresh is attempted, and a failed request simply yields false.
        /// </summary>
        public async Task<bool> ValidateToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;

            var validateResult = JsonConvert.DeserializeObject<ValidateTokenResponse>((await Task.Run(() =>
            {
                var result = string.Empty;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create($"https://id.twitch.tv/oauth2/validate");
                    request.Method = "GET";
                    request.ContentType = "application/json";
                    request.Headers.Add("Authorization", $"OAuth {token}");
                    using (var response = new StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        result = response.ReadToEnd();
                        Log?.Invoke("Token Response: " + true);
                        return result;
                    }
                }
                catch (Exception e)
                {
                    Log?.Invoke("ErrorResponse: " + result + " " + e.Message);

                    return result;
                }
            })));
            return validateResult != null && validateResult.expires_in > 1200;

        }

        /// <summary>
        /// Posts the token to the revoke endpoint and only logs the status; as async void it cannot
        /// be awaited, and it neither clears AccessToken nor stops the timer.
        /// </summary>
        public async void RevokeToken(string token)
        {
            var uri = "https://id.twitch.tv/oauth2/revoke";
            using var cli = new HttpClient();
            var nvc = new Dictionary<string, string>
            {
                {"client_id", _client_ID},
                {"token", token}
            };
            var message = await cli.PostAsync(new Uri(uri), new FormUrlEncodedContent(nvc));
            Log?.Invoke("Revoke Token response: " + message.StatusCode + " " + message.ReasonPhrase);
        }
        #endregion

        #region WebServer

        /// <summary>
        /// Browser-based authorization. With no await before the loop, Run executes synchronously
        /// on the caller's thread, and GetContext blocks that thread until a request arrives; the
        /// caller regains control only at the await after a code is received.
        /// </summary>
        public async void Run()
        {
            Log?.Invoke("Trying to create new token");
            try
            {
                // UseShellExecute lets a URL open in the default browser; on .NET Core it defaults
                // to false.
                new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = _oAuthUrl
                    }
                }.Start();
                // HttpListener requires the trailing '/', which redirect_uri lacks; both name the
                // same address.
                _listener.Prefixes.Add("http://localhost:61324/");
                _listener.Start();
                Log?.Invoke("Webserver running...");
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    // Every request, with or without a code, gets the meta-refresh page to
                    // _responseUrl and is closed before its query is read.
                    var response = _responseMethod(_responseUrl);
                    var buffer = Encoding.UTF8.GetBytes(response);

                    context.Response.ContentLength64 = buffer.Length;
                    context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                    context.Response.Close();


                    var code = context.Request.QueryString["code"];

                    // A request without a code loops back to GetContext unless a token already
                    // exists.
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        Log?.Invoke("Code received");
                        // The setter stops the listener here, so the break is what ends Run; a
                        // reply whose access_token is missing or shorter than five characters
                        // makes Substring throw into the catch below.
                        AccessToken = await PostToken(code);
                        Log?.Invoke("Token: " + AccessToken.access_token.Substring(0, 5));
                        break;
                    }

                    // Covers a token set by another path meanwhile, such as the refresh started in
                    // the first constructor.
                    if (AccessToken != null)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Stop does no harm if the listener never started; in that case it only logs and
                // writes to the console.
                Stop();
                Error?.Invoke(e.Message);
            }
        }

        /// <summary>
        /// Stops the listener if it is running; the not-running case writes to the console rather
        /// than raising Log.
        /// </summary>
        private void Stop()
        {
            Log?.Invoke("Trying to stop Webserver...");
            if (!_listener.IsListening)
            {
                Console.WriteLine("Webserver not running...");
                return;
            }

            _listener.Stop();
            Log?.Invoke("Webserver Stopped...");
        }

        private string SendResponse()
        {
            const string responseString = @"
          <HTML>
          <HEAD>
          <title>Twitch Switch - Access token</title>
          <meta name=""ROBOTS"" content=""NOFOLLOW"">
          <meta http-equiv =""Content-Type"" content=""text/html; charset=UTF-8"">
          <style type= ""text/css"">
          body {{ font-family: Consolas, sans-serif; text-align: center; max-width: 700px; margin: auto; }}
          input {{ font-family: Consolas, sans-serif; width: 300px; font-size: 1em; }}
          noscript {{ color: red; }}
          .hide {{ display: none; }}
          .CenterScreen {{ position: absolute; top: 50%; left: 50%; margin-top: -100px; margin-left: -345px; height: 200px; width: 700px; }}
          </style>
          </HEAD>
          <BODY><div class=""CenterScreen""><h1>Twitch Switch - Access Token received</h1>
          <p>You can close this page now and go back to Twitch Switch.</p></div>
          </BODY>
          </HTML>";
            return string.Format(responseString);
        }

        /// <summary>
        /// Zero-delay meta refresh that sends the browser on to url, which is inserted as is.
        /// </summary>
        private string SendResponse(string url)
        {
            return $@"
            <html>
            <head>
            <meta http-equiv=""Refresh"" content=""0; url={url}""/>
            </head>
            </html>";
        }
        #endregion
    }
}
