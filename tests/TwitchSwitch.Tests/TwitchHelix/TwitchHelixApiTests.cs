using OAuth.Core;
using TwitchHelix;
using TwitchLib.Api;
using TwitchLib.Client.Enums;
using Xunit;

namespace TwitchSwitch.Tests.TwitchHelix;

// Tests that set TWITCHLIB_BASE_URL share this collection so that they do not run at the same time.
[Collection("TWITCHLIB_BASE_URL")]
public class TwitchHelixApiTests : IDisposable
{
    private readonly TwitchAtStandIn _standIn = new();
    /// <summary>
    /// "client1" must match the client id passed to every IssueToken call below.
    /// </summary>
    private readonly TwitchHelixApi _helix = new(new TwitchAPI(), "token1", "client1");

    public void Dispose() => _standIn.Dispose();

    /// <summary>The stand-in answers only a token it issued, sent with the client id it was issued to.</summary>
    private Task SignIn() => _helix.InitAsync(_standIn.Twitch.IssueToken("client1", "channel:manage:broadcast", "channel:edit:commercial"));

    [Fact]
    public async Task InitAsyncReadsTheTokensUserAndGetUserLooksUpANameWithoutTakingIt()
    {
        await SignIn();
        // Looks up another user by a name with a space; the expected login "quietfox" has none.
        var other = await _helix.GetUser("quiet fox");

        Assert.Equal("quietfox", other.Login);
        Assert.Equal(("streamer", "Streamer", true), (_helix.UserName, _helix.DisplayName, _helix.LoggedIn));
        // GetUser with no name gives the signed-in user, so its id must equal UserId.
        Assert.Equal((await _helix.GetUser()).Id, _helix.UserId);
        Assert.NotEqual(other.Id, _helix.UserId);
    }

    [Fact]
    public async Task UpdateChannelSetsTheGameAndTitleOfTheUsersChannel()
    {
        await SignIn();

        await _helix.UpdateChannel("Minecraft", "Title");
        var channel = (await _helix.GetChannel()).Data[0];
        Assert.Equal(("Minecraft", "Title"), (channel.GameName, channel.Title));

        await _helix.UpdateChannel("Unknown", "Other title");
        channel = (await _helix.GetChannel()).Data[0];
        // An unknown game name leaves the earlier game in place while the title still changes.
        Assert.Equal(("Minecraft", "Other title"), (channel.GameName, channel.Title));
    }

    [Fact]
    public async Task StreamLiveAndGetUptimeReadTheUsersStream()
    {
        await SignIn();
        Assert.False(await _helix.StreamLive());
        Assert.Equal(TimeSpan.Zero, await _helix.GetUptime());

        _standIn.Twitch.Live = true;

        Assert.True(await _helix.StreamLive());
        // The stream has just gone live, so the uptime should be under a minute.
        Assert.InRange(await _helix.GetUptime(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task GetBoxArtUrlPutsTheSizeIntoTheUrlOrGivesTheDefaultArt()
    {
        const string defaultArt = "https://static-cdn.jtvnw.net/ttv-static/404_boxart.jpg";
        await SignIn();

        Assert.Matches("/27471-52x72\\.jpg$", await _helix.GetBoxArtUrl("Minecraft", "52", "72"));
        // An unknown name and an empty name both give the default art.
        Assert.Equal(defaultArt, await _helix.GetBoxArtUrl("Unknown"));
        Assert.Equal(defaultArt, await _helix.GetBoxArtUrl(""));
    }

    [Fact]
    public async Task StartCommercialRunsAnAdAndASecondInsideTheCooldownGivesNull()
    {
        var log = new List<string>();
        _helix.Log += log.Add;
        await SignIn();
        _standIn.Twitch.Live = true;

        // The first ad reports a RetryAfter of 480 seconds, and the second, still inside that
        // cooldown, gives null and logs the cooldown.
        Assert.Equal(480, (await _helix.StartCommercial(CommercialLength.Seconds30)).RetryAfter);
        Assert.Null(await _helix.StartCommercial(CommercialLength.Seconds60));
        Assert.Equal("Error Commercial Cooldown", log.Last());
    }

    [Fact]
    public async Task UserFollowsChannelAsksTheUsersOwnChannel()
    {
        await _helix.InitAsync(_standIn.Twitch.IssueToken("client1", "moderator:read:followers"));

        Assert.True(await _helix.UserFollowsChannel((await _helix.GetUser("quietfox")).Id));
        Assert.False(await _helix.UserFollowsChannel((await _helix.GetUser("riverbeat")).Id));
    }

    [Fact]
    public async Task StartRaidToAnUnknownChannelReportsTheError()
    {
        var errors = new List<string>();
        _helix.Error += (message, _) => errors.Add(message);
        await _helix.InitAsync(_standIn.Twitch.IssueToken("client1", "channel:manage:raids"));

        await _helix.StartRaid("nobody here");

        // The message names the login that was asked for.
        Assert.Equal(["Error channel not found: nobody here"], errors);
    }

    [Fact]
    public async Task UpdateTokenKeepsTheTokensScopesForTheScopeCheck()
    {
        // The token object names a scope that Twitch did not grant, so the check finds it missing.
        var token = _standIn.Twitch.IssueToken("client1", "channel:manage:broadcast");
        // UpdateToken accepts the token even though its scope list is wider than the grant.
        Assert.True(await _helix.UpdateToken(new AccessTokenObject { access_token = token, scope = ["channel:manage:broadcast", "clips:edit"] }));

        // The third value is not checked here.
        var (valid, hasAll, _) = await _helix.ValidateTokenAsync();
        Assert.Equal((true, false), (valid, hasAll));
    }
}
