using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using BackendStandIn;
using TwitchHelix;
using TwitchLib.Api;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Files;
using Twitch_Switch.Logging;
using ClientID = Twitch_Switch.Models.ClientID;
using Twitch_Switch.TokenGenerator;
using Twitch_Switch.Twitch;
using Twitch_Switch_Admin.Model;
using TwitchSwitch.Tests.TwitchHelix;
using Xunit;

namespace TwitchSwitch.Tests.Core;

/// <summary>
/// StartLogin opens the consent page with Process.Start (UseShellExecute), which on Linux runs the
/// first xdg-open on PATH. The test's xdg-open writes the URL down; the test then plays the
/// browser and calls the loopback redirect with a code and the state from that URL.
/// </summary>
[Collection("Core"), SupportedOSPlatform("linux")]
public class TokenGeneratorTests : IDisposable
{
    private readonly string _bin = Directory.CreateTempSubdirectory("ts-browser").FullName;
    private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH");
    private readonly FakeApi _api = new();
    private readonly List<string> _errors = new();
    private readonly TaskCompletionSource<AccessToken> _handled = new();
    private readonly TwitchTokenGenerator _generator;

    public TokenGeneratorTests()
    {
        var script = Path.Combine(_bin, "xdg-open");
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s' \"$1\" > \"$(dirname \"$0\")/url.tmp\" && mv \"$(dirname \"$0\")/url.tmp\" \"$(dirname \"$0\")/url\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _bin + ":" + _oldPath);

        _generator = new TwitchTokenGenerator(_api, new LoggerService(new PathProvider()), "client-id");
        _generator.SetNewTokenHandler(result => { _handled.TrySetResult(result.Token); return Task.CompletedTask; });
        _generator.Error += _errors.Add;
    }

    public void Dispose()
    {
        _generator.Dispose();
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Directory.Delete(_bin, true);
    }

    /// <summary>Waits for the address the login opened in the browser.</summary>
    private async Task<string> OpenedUrl()
    {
        var urlFile = Path.Combine(_bin, "url");
        for (var i = 0; i < 100 && !File.Exists(urlFile); i++)
            await Task.Delay(100);
        return File.ReadAllText(urlFile);
    }

    /// <summary>Plays the browser (following redirects) and waits for the login to end.</summary>
    private static async Task Browse(string url, Task login)
    {
        using (var browser = new HttpClient(new HttpClientHandler { UseProxy = false }))
        {
            try { await browser.GetStringAsync(url); }
            catch (HttpRequestException) { }
        }
        Assert.Same(login, await Task.WhenAny(login, Task.Delay(15000)));
    }

    /// <summary>Starts the login, waits for the browser call and answers the redirect.</summary>
    private async Task<AccessToken> LoginAnswering(Func<string, string> state)
    {
        var login = _generator.StartLogin();
        var url = await OpenedUrl();
        Assert.StartsWith("https://id.twitch.tv/oauth2/authorize?client_id=client-id&redirect_uri=http://localhost:61324", url);
        // A second login meanwhile (as after two failed refreshes) ends at once, with no token.
        Assert.Null(await _generator.StartWebServer().WaitAsync(TimeSpan.FromSeconds(1)));

        var sent = state(Regex.Match(url, "&state=([0-9A-F]{64})$").Groups[1].Value);
        await Browse("http://localhost:61324/?code=the-code&state=" + sent, login);
        Assert.Same(_handled.Task, await Task.WhenAny(_handled.Task, Task.Delay(1000)));
        return await _handled.Task;
    }

    [LinuxTheory]
    [InlineData(false, "Redeem code failed: BadRequest")]
    [InlineData(true, "Accesstoken is null cancel")]
    public async Task RefusedRedeemOrWrongStateGivesANullTokenAndTheErrorEvent(bool wrongState, string error)
    {
        _api.Answer = new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("") };

        Assert.Null(await LoginAnswering(state => wrongState ? new string('0', 64) : state));

        Assert.Equal([error], _errors);
        Assert.Equal(wrongState ? null : "twitch/redeemcode", _api.Endpoint);
        Assert.Equal("", _generator.AccessTokenValue);
    }

    /// <summary>
    /// Sign-in end to end against the stand-ins: the browser follows the Twitch stand-in's authorize
    /// back to the program's redirect, the program's ApiClient redeems the code at the back-end
    /// stand-in (which redeems it at the Twitch stand-in) and the token is validated there.
    /// </summary>
    [LinuxFact]
    public async Task SignInAtTheStandInsReachesTheHandlerAndTwitchHelixApi()
    {
        var oldBackend = Environment.GetEnvironmentVariable("TWITCHSWITCH_BACKEND_URL");
        using var twitch = new TwitchAtStandIn();
        using var backend = new BackendServer(print: _ => { });
        Environment.SetEnvironmentVariable("TWITCHSWITCH_BACKEND_URL", backend.Url);
        try
        {
            var log = new LoggerService(new PathProvider());
            var helix = new TwitchHelixApi(new TwitchAPI(), "", ClientID.ID);
            var handled = new TaskCompletionSource<ValidateTokenResponse>();
            using var generator = new TwitchTokenGenerator(new ApiClient(log, new SettingsService()), log, ClientID.ID);
            generator.SetNewTokenHandler(async result =>
            {
                await helix.InitAsync(result.Token.Access_token);
                handled.TrySetResult(result.Validate);
            });

            var login = generator.StartLogin();
            var url = await OpenedUrl();
            Assert.StartsWith(twitch.Twitch.Url + "/oauth2/authorize?client_id=" + ClientID.ID, url);
            await Browse(url, login);

            var validate = await handled.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(9, validate.Scopes.Length);
            Assert.Equal(("streamer", true), (helix.UserName, helix.LoggedIn));
            Assert.False(await helix.ValidateToken(generator.AccessTokenValue)); // valid: no new token needed
        }
        finally
        {
            Environment.SetEnvironmentVariable("TWITCHSWITCH_BACKEND_URL", oldBackend);
        }
    }

    private sealed class FakeApi : IApiClient
    {
        public HttpResponseMessage Answer;
        public string Endpoint;

        public Task<HttpResponseMessage> PostJsonRawAsync(string endpoint, object body, JwtAuthMode mode)
        {
            Endpoint = endpoint;
            return Task.FromResult(Answer);
        }

        public void SetTwitchAccessToken(string twitchAccessToken) { }
        public void ClearTwitchAccessToken() { }

        public string ApiBase => throw new NotSupportedException();
        public Task<ObservableCollection<User>> GetLiveStreamUsersAsync(string endpoint) => throw new NotSupportedException();
        public Task<int> GetUserOnlineAsync(string endpoint) => throw new NotSupportedException();
        public Task<TResp> AddUserAsync<TResp>(User user, string endpoint) => throw new NotSupportedException();
        public Task<T> GetGoLiveNotificationAsync<T>(string url) => throw new NotSupportedException();
        public Task<T> PostJsonAsync<T>(string endpoint) => throw new NotSupportedException();
        public Task<HttpResponseMessage> PostJsonRawAsync(string endpoint, object body) => throw new NotSupportedException();
        public Task<T> GetLastClickCountAsync<T>(int id, string endpoint) => throw new NotSupportedException();
        public Task CountUpAsync(int id, int? clicks, string endpoint) => throw new NotSupportedException();
    }
}

/// <summary>Only Linux has the xdg-open stand-in; elsewhere a real browser would open.</summary>
public sealed class LinuxFactAttribute : FactAttribute
{
    public LinuxFactAttribute() { if (!OperatingSystem.IsLinux()) Skip = "needs Linux (xdg-open)"; }
}

public sealed class LinuxTheoryAttribute : TheoryAttribute
{
    public LinuxTheoryAttribute() { if (!OperatingSystem.IsLinux()) Skip = "needs Linux (xdg-open)"; }
}
