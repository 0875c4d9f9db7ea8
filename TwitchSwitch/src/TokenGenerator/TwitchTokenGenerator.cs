/*
 * Obtains, validates and renews a Twitch user access token so other code can call Twitch with it.
 * A first login opens the browser on the Twitch authorize page, waits on a local HttpListener for
 * the redirect, and redeems the returned code through the back end behind IApiClient. Later runs
 * validate the stored token directly with Twitch and refresh it through the back end, falling back
 * to a new browser login when refresh or scopes fail. The access and refresh token fields are
 * shared by all paths, each new token is pushed to IApiClient, and the handler set by
 * SetNewTokenHandler receives either the new token or (null, null) when a login ends without one.
 * A 30-minute timer repeats the validate-or-refresh step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Twitch_Switch.Helper;
using Twitch_Switch.Logging;
using Twitch_Switch.Models;
using Twitch_Switch.Twitch;
using Timer = System.Threading.Timer;

namespace Twitch_Switch.TokenGenerator;

public sealed class TwitchTokenGenerator : IDisposable
{
  private readonly string _redirectUri = "http://localhost:61324";
  private readonly string _listenerPrefix = "http://localhost:61324/";
  /// <summary>
  /// Minimum remaining lifetime, compared with the validate response's Expires_in; a token
  /// reporting 3600 fails the check (3600 is not above 5000) and gets refreshed.
  /// </summary>
  private readonly int _expiresIn = 5000;

  private static readonly HttpClient _httpClient = new HttpClient();
  /// <summary>
  /// Used both to build the authorize URL and to check a token: a token passes only with all nine
  /// of these and no other scopes.
  /// </summary>
  private static readonly string[] RequiredScopes = new[]
   {
    "channel:manage:broadcast",
    "channel:edit:commercial",
    "channel:read:subscriptions",
    "user:read:follows",
    "chat:edit",
    "chat:read",
    "channel:manage:raids",
    "moderator:read:followers",
    "clips:edit"
  };

  private readonly IApiClient _api;
  private readonly ILoggerService _log;
  private readonly string _clientId;
  private readonly string _oAuthUrl;
  private readonly Timer _refreshTimer;
  private readonly SemaphoreSlim _webServerLock = new(1, 1);

  private HttpListener? _listener;

  private string _accessToken = string.Empty;
  private string _refreshToken = string.Empty;

  /// <summary>
  /// Optional subscriber for login and refresh results; InvokeNewToken skips it while it is null.
  /// </summary>
  private Func<(AccessToken? Token, ValidateTokenResponse? Validate), Task>? _newToken;

  public event Action<string>? Error;

  public string AccessTokenValue => _accessToken;
  public string RefreshTokenValue => _refreshToken;

  public TwitchTokenGenerator(IApiClient api, ILoggerService log, string clientId)
  {
    _api = api;
    _log = log;
    _clientId = clientId;

    // Joining with a space and escaping turns the list into a single query value with %20
    // separators.
    var escaped = Uri.EscapeDataString(string.Join(' ', RequiredScopes));
    _oAuthUrl = ServerAddress.Twitch(
      $"https://id.twitch.tv/oauth2/authorize?client_id={_clientId}&redirect_uri={_redirectUri}&response_type=code&scope={escaped}");

    // Timer callbacks pass a null state. That makes RefreshToken validate first and only refresh
    // when the token is invalid. A failed refresh (no network or back end) is logged, as the
    // callback has no caller to throw to.
    _refreshTimer = new Timer(
      async _ =>
      {
        try { await RefreshToken(null); }
        catch (Exception ex) { _log.LogError("TwitchTokenGenerator.RefreshToken", ex); }
      },
      null,
      TimeSpan.FromMinutes(30),
      TimeSpan.FromMinutes(30));
  }

  public void SetNewTokenHandler(Func<(AccessToken? Token, ValidateTokenResponse? Validate), Task> handler)
  {
    _newToken = handler;
  }

  /// <summary>
  /// Stores saved tokens; with a blank access token nothing else happens, otherwise the token goes
  /// to the API client and a validate-or-refresh starts without being awaited.
  /// </summary>
  public void Initialize(string accessToken, string refreshToken)
  {
    _accessToken = accessToken;
    _refreshToken = refreshToken;

    if (string.IsNullOrWhiteSpace(_accessToken)) return;

    _api.SetTwitchAccessToken(_accessToken);
    _ = RefreshToken(null);
  }

  /// <summary>
  /// With no access token a browser login is needed; otherwise the null state makes RefreshToken
  /// validate before refreshing.
  /// </summary>
  public Task Run()
  {
    if (string.IsNullOrWhiteSpace(_accessToken))
      return StartWebServer();

    return RefreshToken(null);
  }

  /// <summary>
  /// Clears both tokens and the API client's token first, so nothing keeps using the old login
  /// while the browser flow runs.
  /// </summary>
  public Task StartLogin()
  {
    _accessToken = string.Empty;
    _refreshToken = string.Empty;
    _api.ClearTwitchAccessToken();
    return StartWebServer();
  }

  /// <summary>
  /// A non-null state skips validation and always posts the refresh; null validates first.
  /// </summary>
  public async Task RefreshToken(object? state)
  {
    if (string.IsNullOrWhiteSpace(_refreshToken))
    {
      _log.Log("TokenGenerator: no refresh token available");
      return;
    }

    if (state == null)
    {
      var (isValid, scopesOk, validate) = await ValidateTokenAsync();
      // Only a successful validate response can report a scope mismatch; a failed or unreachable
      // validate gives a null response and falls through to a refresh attempt.
      if (validate is not null && !scopesOk)
      {
        _log.Log("TokenGenerator: scope mismatch, forcing re-authorization");
        _accessToken = string.Empty;
        _refreshToken = string.Empty;
        // The login runs in the background; RefreshToken returns before it ends.
        _ = StartWebServer();
        return;
      }

      if (isValid)
      {
        _log.Log("TokenGenerator: token still valid");
        return;
      }
    }

    await PostRefreshTokenAsync(_refreshToken);
  }

  /// <summary>
  /// Returns (false, false, null) for a blank token, a non-success status, a body without scopes or
  /// any exception, so callers cannot tell these cases apart.
  /// </summary>
  public async Task<(bool Valid, bool ScopesOk, ValidateTokenResponse? Validate)> ValidateTokenAsync()
  {
    if (string.IsNullOrWhiteSpace(_accessToken))
      return (false, false, null);

    var request = new HttpRequestMessage(HttpMethod.Get, ServerAddress.Twitch("https://id.twitch.tv/oauth2/validate"));
    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("OAuth", _accessToken);

    try
    {
      var response = await _httpClient.SendAsync(request);
      if (!response.IsSuccessStatusCode)
      {
        _log.Log($"TokenGenerator: validate failed {response.StatusCode}");
        return (false, false, null);
      }

      var json = await response.Content.ReadAsStringAsync();
      var validate = Newtonsoft.Json.JsonConvert.DeserializeObject<ValidateTokenResponse>(json);
      if (validate?.Scopes is null)
        return (false, false, null);

      var scopesOk = RequiredScopes.All(s => validate.Scopes.Contains(s, StringComparer.OrdinalIgnoreCase));
      // The count check rejects extra scopes: ten scopes containing the nine required ones gives
      // 10 ≠ 9 and fails.
      var scopeCountOk = RequiredScopes.Length == validate.Scopes.Length;
      var scopeOk = scopesOk && scopeCountOk;
      var valid = validate.Expires_in > _expiresIn;

      _log.Log($"TokenGenerator: token valid={valid} scopesOk={scopeOk}");
      return (valid, scopeOk, validate);
    }
    catch (Exception ex)
    {
      _log.LogError("TwitchTokenGenerator.ValidateTokenAsync", ex);
      return (false, false, null);
    }
  }

  public async Task<AccessToken?> StartWebServer()
  {
    // The semaphore lets only one login run at a time. Overlapping calls return null at once and
    // do not call the handler.
    if (!await _webServerLock.WaitAsync(0))
    {
      _log.Log("TokenGenerator: web server already running");
      return null;
    }
    try
    {
      // A listener left from an earlier run is closed before a new one claims the same prefix.
      _listener?.Close();
      _listener = new HttpListener();
      _listener.Prefixes.Clear();
      _listener.Prefixes.Add(_listenerPrefix);

      try
      {
        _listener.Start();
      }
      catch (HttpListenerException ex)
      {
        _log.Log($"TokenGenerator: port {_listenerPrefix} blocked ({ex.ErrorCode})");
        Error?.Invoke("OAuth listener port blocked");
        _listener = null;
        // Every failed path calls the handler with (null, null) so the subscriber learns the login
        // ended.
        await InvokeNewToken(null, null);
        return null;
      }

      var listener = _listener;

      // 32 random bytes give a 64-character hex state that the redirect must echo back exactly.
      var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
      var psi = new ProcessStartInfo { UseShellExecute = true, FileName = $"{_oAuthUrl}&state={state}" };
      Process.Start(psi);

      // Task.Delay(Timeout.Infinite) only completes when the 2-minute token cancels it, so it acts
      // as the timeout for the browser reply.
      var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
      var contextTask = listener.GetContextAsync();
      var completed = await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, cts.Token));
      if (completed != contextTask)
      {
        _log.Log("TokenGenerator: OAuth timeout");
        // Stopping and closing the listener frees the port for the next login.
        listener.Stop();
        listener.Close();
        Error?.Invoke("OAuth timeout");
        await InvokeNewToken(null, null);
        return null;
      }

      var context = await contextTask;

      // The confirmation page goes to the browser before the code and state are checked, so the
      // browser shows the same page in every case.
      var responseText = SendResponse();
      var buffer = Encoding.UTF8.GetBytes(responseText);
      context.Response.ContentLength64 = buffer.Length;
      context.Response.OutputStream.Write(buffer, 0, buffer.Length);
      context.Response.Close();

      var code = context.Request.QueryString["code"];
      var returnedState = context.Request.QueryString["state"];
      // Missing code or a state differing even by case (ordinal comparison) ends the login.
      if (string.IsNullOrWhiteSpace(code) || !string.Equals(returnedState, state, StringComparison.Ordinal))
      {
        listener.Stop();
        listener.Close();
        Error?.Invoke("Accesstoken is null cancel");
        await InvokeNewToken(null, null);
        return null;
      }

      _log.Log("TokenGenerator: code received");
      // Tokens are cleared before redeeming, so a failed redeem leaves both empty.
      _accessToken = string.Empty;
      _refreshToken = string.Empty;

      // The code is redeemed by the back end with the same redirect URI used in the authorize URL.
      var redeem = await _api.PostJsonRawAsync("twitch/redeemcode", new ReedemCodeDto(code, _redirectUri), JwtAuthMode.AppToken);
      if (!redeem.IsSuccessStatusCode)
      {
        listener.Stop();
        listener.Close();
        _log.Log($"TokenGenerator: redeemcode failed {redeem.StatusCode}");
        Error?.Invoke($"Redeem code failed: {redeem.StatusCode}");
        await InvokeNewToken(null, null);
        return null;
      }

      var json = await redeem.Content.ReadAsStringAsync();
      var accessToken = Newtonsoft.Json.JsonConvert.DeserializeObject<AccessToken>(json!);
      listener.Stop();
      listener.Close();

      if (accessToken is null || string.IsNullOrWhiteSpace(accessToken.Access_token))
      {
        Error?.Invoke("Redeem returned no token");
        await InvokeNewToken(null, null);
        return null;
      }

      _accessToken = accessToken.Access_token;
      _refreshToken = accessToken.Refresh_token;
      _api.SetTwitchAccessToken(_accessToken);

      // A failed validation here still delivers the token, with a null validate part.
      var (_, _, validate) = await ValidateTokenAsync();
      await InvokeNewToken(accessToken, validate);
      return accessToken;
    }
    catch (Exception ex)
    {
      _log.LogError("TwitchTokenGenerator.StartWebServer", ex);
      await InvokeNewToken(null, null);
      return null;
    }
    finally
    {
      // Released in finally so that a later login can start after any outcome, including an
      // exception.
      _webServerLock.Release();
    }
  }

  /// <summary>
  /// The stored tokens are cleared once the back end answers, so any failure below leaves both
  /// empty before a background browser login starts.
  /// </summary>
  public async Task<AccessToken?> PostRefreshTokenAsync(string refreshToken)
  {
    _log.Log("TokenGenerator: refreshing token");

    var response = await _api.PostJsonRawAsync(
      "twitch/refreshtoken",
      new RefreshTokenDto(refreshToken),
      JwtAuthMode.AppToken);

    _accessToken = string.Empty;
    _refreshToken = string.Empty;

    if (!response.IsSuccessStatusCode)
    {
      _log.Log($"TokenGenerator: refresh failed {response.StatusCode}, re-authorizing");
      _ = StartWebServer();
      return null;
    }

    var json = await response.Content.ReadAsStringAsync();
    var token = Newtonsoft.Json.JsonConvert.DeserializeObject<AccessToken>(json!);

    if (token is null || string.IsNullOrWhiteSpace(token.Access_token))
    {
      _log.Log("TokenGenerator: empty refresh response, re-authorizing");
      _ = StartWebServer();
      return null;
    }

    _accessToken = token.Access_token;
    _refreshToken = token.Refresh_token;
    _api.SetTwitchAccessToken(_accessToken);

    // A failed validation also yields scopesOk false, so it too triggers re-authorization instead
    // of notifying the handler.
    var (_, scopesOk, validate) = await ValidateTokenAsync();
    if (!scopesOk)
    {
      _log.Log("TokenGenerator: scopes mismatch, re-authorizing");
      _ = StartWebServer();
      return null;
    }

    await InvokeNewToken(token, validate);
    return token;
  }

  /// <summary>
  /// Posts client_id and the token as a form to Twitch's revoke endpoint; the result is only logged
  /// and the stored tokens stay as they are.
  /// </summary>
  public async Task RevokeToken(string token)
  {
    var url = "https://id.twitch.tv/oauth2/revoke";
    var values = new Dictionary<string, string>
    {
      { "client_id", _clientId },
      { "token", token }
    };
    var result = await _httpClient.PostAsync(new Uri(url), new FormUrlEncodedContent(values));
    _log.Log($"TokenGenerator: revoke {result.StatusCode}");
  }

  /// <summary>
  /// The token and validate response are passed together as one tuple argument.
  /// </summary>
  private Task InvokeNewToken(AccessToken? token, ValidateTokenResponse? validate)
  {
    return _newToken is null ? Task.CompletedTask : _newToken(((token, validate)));
  }

  /// <summary>
  /// Static HTML page returned to the browser after the redirect.
  /// </summary>
  private string SendResponse()
  {
    return
      @"
          <HTML>
          <HEAD>
          <title>Twitch Switch</title>
          <meta name=""ROBOTS"" content=""NOFOLLOW"">
          <meta http-equiv =""Content-Type"" content=""text/html; charset=UTF-8"">
          <style type= ""text/css"">
          body { font-family: Consolas, sans-serif; text-align: center; max-width: 700px; margin: auto; }
          .CenterScreen { position: absolute; top: 50%; left: 50%; margin-top: -100px; margin-left: -345px; height: 200px; width: 700px; }
          </style>
          </HEAD>
          <BODY><div class=""CenterScreen""><h1>Access Token received</h1>
          <p>You can close this page now.</p></div>
          </BODY>
          </HTML>";
  }

  /// <summary>
  /// Stops the refresh timer and releases the listener port; errors are logged, not thrown.
  /// </summary>
  public void Dispose()
  {
    try
    {
      _refreshTimer?.Dispose();
      if (_listener != null)
      {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
        _listener = null;
      }
    }
    catch (Exception ex)
    {
      _log.LogError("TwitchTokenGenerator.Dispose", ex);
    }
  }
}

/// <summary>
/// Token body read from the back end's redeem and refresh responses, mapped from snake_case JSON
/// names.
/// </summary>
public record AccessToken
{

  [Newtonsoft.Json.JsonProperty("access_token")] public string Access_token { get; set; }

  [Newtonsoft.Json.JsonProperty("refresh_token")]
  public string Refresh_token { get; set; }

  [Newtonsoft.Json.JsonProperty("scope")] public string[] Scopes { get; set; }

  [Newtonsoft.Json.JsonProperty("expires_in")]
  public int Expires_in { get; set; }

  [Newtonsoft.Json.JsonProperty("token_type")]
  public string Token_type { get; set; }

  /// <summary>
  /// True below 600; for example Expires_in 599 is expired, 600 is not.
  /// </summary>
  public bool IsExpired() => Expires_in < 600;

}

/// <summary>
/// Body for the back end's redeem endpoint, serialized with camelCase names.
/// </summary>
public record ReedemCodeDto(
  [property: Newtonsoft.Json.JsonProperty("code")]
  string Code,
  [property: Newtonsoft.Json.JsonProperty("redirectUri")]
  string RedirectUri);

/// <summary>
/// Body for the back end's refresh endpoint.
/// </summary>
public record RefreshTokenDto(
  [property: Newtonsoft.Json.JsonProperty("refreshToken")]
  string RefreshToken);
