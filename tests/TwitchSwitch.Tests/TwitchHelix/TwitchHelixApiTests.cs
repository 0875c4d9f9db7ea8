using TwitchHelix;
using TwitchLib.Api;
using TwitchLib.Api.Core.Exceptions;
using Xunit;

namespace TwitchSwitch.Tests.TwitchHelix;

// Tests that set TWITCHLIB_BASE_URL share this collection so that they do not run at the same time.
[Collection("TWITCHLIB_BASE_URL")]
public class TwitchHelixApiTests : IDisposable
{
    private const string Me = "{\"data\":[{\"id\":\"42\",\"login\":\"streamer\",\"display_name\":\"Streamer\"}]}";
    private const string Game = "{\"data\":[{\"id\":\"33\",\"name\":\"Game name\",\"box_art_url\":\"https://art/33-{width}x{height}.jpg\"}]}";
    private readonly HelixServer _server = new();
    private readonly TwitchHelixApi _helix = new(new TwitchAPI(), "token1", "client1");

    public void Dispose() => _server.Dispose();

    private async Task SignIn()
    {
        _server.Answers["GET /helix/users"] = (200, Me);
        await _helix.InitAsync();
    }

    [Fact]
    public async Task InitAsyncReadsTheTokensUserAndGetUserLooksUpANameWithoutTakingIt()
    {
        _server.Answers["GET /helix/users"] = (200, Me);
        _server.Answers["GET /helix/users?login=somename"] = (200, "{\"data\":[{\"id\":\"7\",\"login\":\"somename\",\"display_name\":\"SomeName\"}]}");

        await _helix.InitAsync("token2");
        var other = await _helix.GetUser("some name");

        Assert.Equal("7", other.Id);
        Assert.Equal(("42", "streamer", "Streamer", true), (_helix.UserId, _helix.UserName, _helix.DisplayName, _helix.LoggedIn));
        var first = _server.Requests.First();
        Assert.Equal(("client1", "Bearer token2"), (first.ClientId, first.Authorization));
    }

    [Fact]
    public async Task UpdateChannelSendsTheGameIdAndTitleForTheUsersChannel()
    {
        await SignIn();
        _server.Answers["GET /helix/games?name=Game%20name"] = (200, Game);

        await _helix.UpdateChannel("Game name", "Title");
        await _helix.UpdateChannel("Unknown", "Title");
        await _helix.UpdateChannel("", "");

        Assert.Equal(new[]
        {
            ("GET /helix/users", ""),
            ("GET /helix/games?name=Game%20name", ""),
            ("PATCH /helix/channels?broadcaster_id=42", "{\"game_id\":\"33\",\"title\":\"Title\"}"),
            ("GET /helix/games?name=Unknown", ""),
            ("PATCH /helix/channels?broadcaster_id=42", "{\"title\":\"Title\"}")
        }, _server.Requests.Select(r => (r.Request, r.Body)));
    }

    [Fact]
    public async Task StreamLiveAndGetUptimeReadTheUsersStream()
    {
        await SignIn();
        Assert.False(await _helix.StreamLive());
        Assert.Equal(TimeSpan.Zero, await _helix.GetUptime());

        var started = DateTime.UtcNow.AddMinutes(-90);
        _server.Answers["GET /helix/streams?first=20&user_id=42"] =
            (200, $"{{\"data\":[{{\"user_id\":\"42\",\"type\":\"live\",\"started_at\":\"{started:yyyy-MM-ddTHH:mm:ssZ}\"}}]}}");

        Assert.True(await _helix.StreamLive());
        Assert.InRange(await _helix.GetUptime(), TimeSpan.FromMinutes(90), TimeSpan.FromMinutes(91));
    }

    [Fact]
    public async Task GetBoxArtUrlPutsTheSizeIntoTheUrlOrGivesTheDefaultArt()
    {
        const string defaultArt = "https://static-cdn.jtvnw.net/ttv-static/404_boxart.jpg";
        _server.Answers["GET /helix/games?name=Game%20name"] = (200, Game);

        Assert.Equal("https://art/33-52x72.jpg", await _helix.GetBoxArtUrl("Game name", "52", "72"));
        Assert.Equal(defaultArt, await _helix.GetBoxArtUrl("Unknown"));
        Assert.Equal(defaultArt, await _helix.GetBoxArtUrl(""));
    }

    [Fact]
    public async Task AnErrorStatusReachesTheCallerAsTheExceptionTheProgramCatches()
    {
        await SignIn();
        var cases = new (int Status, string Json, Type Expected)[]
        {
            (400, "{\"message\":\"Missing required parameter \\\"broadcaster_id\\\"\"}", typeof(BadParameterException)),
            (400, "{\"message\":\"Malformed request\"}", typeof(BadRequestException)),
            (401, "{\"message\":\"Invalid OAuth token\"}", typeof(BadTokenException)),
            (401, "{\"message\":\"Missing scope: channel:manage:broadcast\"}", typeof(BadScopeException)),
            (429, "{\"message\":\"Too Many Requests\"}", typeof(TooManyRequestsException)),
            (503, "{\"message\":\"Service Unavailable\"}", typeof(InternalServerErrorException))
        };
        foreach (var (status, json, expected) in cases)
        {
            _server.Answers["PATCH /helix/channels?broadcaster_id=42"] = (status, json);
            Assert.IsType(expected, await Record.ExceptionAsync(() => _helix.UpdateChannel("", "Title")));
        }
    }
}
