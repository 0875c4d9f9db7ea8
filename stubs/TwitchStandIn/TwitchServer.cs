// A stand-in for Twitch, written for Twitch Switch's tests and tries; it is not Twitch and streams
// nothing. One streamer's channel, state in memory: the sign-in (/oauth2: authorize, token, validate)
// issues and checks its own tokens; /helix answers the calls Twitch Switch makes from that
// state and twitch-standin.json (categories, followers, subscribers, followed channels, emotes,
// badges); /irc and /pubsub are in Chat.cs. Live or offline is switched by typing live or offline.
// Start: dotnet run --project stubs/TwitchStandIn -- [port] [streamer]   (defaults: 5200, streamer)
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace TwitchStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        using var twitch = new TwitchServer(args.Length > 1 ? args[1] : "streamer", args.Length > 0 ? int.Parse(args[0]) : 5200);
        Console.WriteLine($"Twitch stand-in on {twitch.Url} (TWITCHLIB_BASE_URL={twitch.Url}); type live or offline, Ctrl+C stops it.");
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() is "live" or "offline")
                    twitch.Live = line.Trim() == "live";
                Console.WriteLine(twitch.Live ? "live" : "offline");
            }
        }) { IsBackground = true }.Start();
        twitch.WaitForShutdown();
    }
}

public sealed partial class TwitchServer : IDisposable
{
    private const int Lifetime = 14400; // seconds a token lives, as Twitch's user tokens
    private const int AdCooldown = 480; // seconds from one ad's start until the next may run
    private sealed record TokenAnswer(string access_token, string refresh_token, int expires_in, string[] scope, string token_type);
    private sealed record Grant(string ClientId, string[] Scopes, string RedirectUri, DateTime Issued);
    private sealed record Category(string Id, string Name);
    private sealed record Followed(string Login, string Category, string Title, int Viewers);
    private sealed record DataFile(string BroadcasterType, string ChatColor, Category[] Categories, string[] Followers,
        Dictionary<string, string> Subscribers, Followed[] Followed, Dictionary<string, string> Emotes, Dictionary<string, string> Badges);
    private sealed class User(string id, string login, string name)
    {
        public readonly string Id = id, Login = login, Name = name;
        public string GameId = "", Title = "";
        public int Viewers;
        public DateTime? LiveSince;
    }

    /// <summary>The calls that need a scope of the token (Twitch answers 401 without it).</summary>
    private static readonly Dictionary<string, string> NeededScope = new()
    {
        ["PATCH channels"] = "channel:manage:broadcast", ["POST channels/commercial"] = "channel:edit:commercial",
        ["GET channels/followers"] = "moderator:read:followers", ["GET subscriptions"] = "channel:read:subscriptions",
        ["GET streams/followed"] = "user:read:follows", ["POST raids"] = "channel:manage:raids",
        ["POST streams/markers"] = "channel:manage:broadcast", ["POST clips"] = "clips:edit",
    };

    private readonly WebApplication _app;
    private readonly object _lock = new(); // guards everything below and the chat clients
    private readonly DataFile _data;
    private readonly User _streamer;
    private readonly List<User> _users = new();
    private readonly Dictionary<string, Grant> _codes = new(), _tokens = new(), _refreshTokens = new();
    private DateTime _nextAd; // when the cooldown after the last ad ends

    public string Url { get; }

    /// <summary>Starts answering for the streamer (login as typed gives the display name); port 0 takes a free port on 127.0.0.1.</summary>
    public TwitchServer(string streamer, int port = 0)
    {
        _data = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "twitch-standin.json")),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        _streamer = AddUser(streamer);
        _streamer.GameId = _data.Categories[0].Id;
        _streamer.Title = streamer + "'s stream";
        foreach (var login in _data.Followers.Concat(_data.Subscribers.Keys).Distinct()) AddUser(login);
        foreach (var f in _data.Followed)
        {
            var user = AddUser(f.Login);
            (user.GameId, user.Title, user.Viewers, user.LiveSince) = (CategoryByName(f.Category)?.Id ?? "", f.Title, f.Viewers, DateTime.UtcNow);
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(port == 0 ? "http://127.0.0.1:0" : $"http://localhost:{port}");
        _app = builder.Build();
        _app.UseWebSockets();
        _app.MapGet("/oauth2/authorize", Authorize);
        _app.MapPost("/oauth2/token", TokenAsync);
        _app.MapGet("/oauth2/validate", Validate);
        _app.Map("/helix/{**path}", HelixAsync);
        _app.Map("/irc", IrcAsync);
        _app.Map("/pubsub", PubSubAsync);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = "http://127.0.0.1:" + new Uri(_app.Urls.First()).Port;
    }

    /// <summary>The streamer's stream; going live starts it now, at 1 viewer.</summary>
    public bool Live
    {
        get { lock (_lock) return _streamer.LiveSince != null; }
        set
        {
            lock (_lock)
            {
                _streamer.LiveSince = value ? _streamer.LiveSince ?? DateTime.UtcNow : null;
                _streamer.Viewers = value ? 1 : 0;
            }
        }
    }

    /// <summary>A token for the streamer, as the sign-in and /oauth2/token give one.</summary>
    public string IssueToken(string clientId, params string[] scopes)
    {
        lock (_lock) return Issue(clientId, scopes, null).access_token;
    }

    /// <summary>Blocks until Ctrl+C or SIGTERM stops the stand-in.</summary>
    public void WaitForShutdown() => _app.WaitForShutdown();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private User AddUser(string login)
    {
        var user = new User((100001 + _users.Count).ToString(), login.ToLowerInvariant(), login);
        _users.Add(user);
        return user;
    }

    private User ByLogin(string login) => _users.First(u => u.Login == login);

    private Category CategoryByName(string name) => _data.Categories.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static IResult Error(int status, string message) =>
        Results.Json(new { error = ReasonPhrases.GetReasonPhrase(status), status, message }, statusCode: status);

    private static string NewKey() => Guid.NewGuid().ToString("N")[..30];

    private TokenAnswer Issue(string clientId, string[] scopes, string refreshToken)
    {
        var grant = new Grant(clientId, scopes, null, DateTime.UtcNow);
        var access = NewKey();
        refreshToken ??= NewKey();
        _tokens[access] = grant;
        _refreshTokens[refreshToken] = grant;
        return new TokenAnswer(access, refreshToken, Lifetime, scopes, "bearer");
    }

    private static int ExpiresIn(Grant grant) => Lifetime - (int)(DateTime.UtcNow - grant.Issued).TotalSeconds;

    /// <summary>The grant of a token this stand-in issued and that has not run out; null otherwise.</summary>
    private Grant Find(string token)
    {
        lock (_lock) return token != null && _tokens.TryGetValue(token, out var grant) && ExpiresIn(grant) > 0 ? grant : null;
    }

    private static string AuthorizationToken(HttpRequest request) =>
        request.Headers.Authorization.ToString().Split(' ', 2) is [_, var token] ? token : null;

    /// <summary>No password page: the streamer agrees at once and the browser goes back with a code.</summary>
    private IResult Authorize(HttpRequest request)
    {
        string clientId = request.Query["client_id"], redirect = request.Query["redirect_uri"];
        // Any client_id and redirect_uri pass here, unlike Twitch, which accepts only a registered
        // application's ID and one of that application's registered redirect URIs.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(redirect) || request.Query["response_type"] != "code")
            return Error(400, "client_id, redirect_uri and response_type=code are required");
        var scopes = request.Query["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var code = NewKey();
        lock (_lock) _codes[code] = new Grant(clientId, scopes, redirect, DateTime.UtcNow);
        var back = new Dictionary<string, string> { ["code"] = code, ["scope"] = string.Join(' ', scopes) };
        if (request.Query.ContainsKey("state")) back["state"] = request.Query["state"];
        return Results.Redirect(QueryHelpers.AddQueryString(redirect, back));
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return Error(400, "the request must be a form");
        var form = await request.ReadFormAsync();
        // The form's client_secret is never read, so a code or refresh exchange without the app's
        // secret succeeds here, unlike Twitch, which requires the secret for both grants.
        string clientId = form["client_id"], grantType = form["grant_type"];
        lock (_lock)
        {
            if (grantType == "authorization_code")
            {
                if (!_codes.Remove(form["code"].ToString(), out var grant) || grant.ClientId != clientId || grant.RedirectUri != form["redirect_uri"])
                    return Error(400, "Invalid authorization code");
                return Results.Json(Issue(clientId, grant.Scopes, null));
            }
            if (grantType == "refresh_token")
            {
                string refresh = form["refresh_token"];
                if (refresh == null || !_refreshTokens.TryGetValue(refresh, out var grant) || grant.ClientId != clientId)
                    return Error(400, "Invalid refresh token");
                return Results.Json(Issue(clientId, grant.Scopes, refresh));
            }
        }
        return Error(400, "Invalid grant type");
    }

    private IResult Validate(HttpRequest request)
    {
        var grant = Find(AuthorizationToken(request));
        return grant == null
            ? Error(401, "invalid access token")
            : Results.Json(new { client_id = grant.ClientId, login = _streamer.Login, scopes = grant.Scopes, user_id = _streamer.Id, expires_in = ExpiresIn(grant) });
    }

    private async Task<IResult> HelixAsync(HttpContext http, string path)
    {
        var request = http.Request;
        var grant = Find(request.Headers.Authorization.ToString().StartsWith("Bearer ") ? AuthorizationToken(request) : null);
        if (grant == null)
            return Error(401, "Invalid OAuth token");
        if (grant.ClientId != request.Headers["Client-Id"])
            return Error(401, "Client ID and OAuth token do not match");
        if (NeededScope.TryGetValue(request.Method + " " + path, out var scope) && !grant.Scopes.Contains(scope))
            return Error(401, "Missing scope: " + scope);
        var body = request.ContentLength > 0 ? (await JsonDocument.ParseAsync(request.Body)).RootElement : default;
        var q = request.Query;
        int first = int.TryParse(q["first"], out var n) ? n : 20;
        // GET users with only id= in the query answers the streamer here, unlike Twitch, which
        // looks the users up by ID; GET streams without user_id answers no streams, where Twitch
        // lists the live streams.
        lock (_lock)
            return (request.Method, path) switch
            {
                ("GET", "users") => Data(q.ContainsKey("login") ? _users.Where(u => q["login"].Contains(u.Login)).Select(UserJson) : [UserJson(_streamer)]),
                ("GET", "channels") => Data(_users.Where(u => q["broadcaster_id"].Contains(u.Id)).Select(ChannelJson)),
                ("PATCH", "channels") => ModifyChannel(q["broadcaster_id"], body),
                ("GET", "games") => Data(_data.Categories.Where(c => q["name"].Any(name => name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))).Select(CategoryJson)),
                ("GET", "search/categories") => Data(_data.Categories.Where(c => c.Name.Contains(q["query"].ToString(), StringComparison.OrdinalIgnoreCase)).Take(first).Select(CategoryJson)),
                ("GET", "streams") => Data(_users.Where(u => u.LiveSince != null && q["user_id"].Contains(u.Id)).Take(first).Select(StreamJson)),
                ("GET", "streams/followed") => q["user_id"] != _streamer.Id ? Error(400, "The user_id must match the token's user")
                    : Data(_data.Followed.Select(f => ByLogin(f.Login)).Where(u => u.LiveSince != null).Take(first).Select(StreamJson)),
                ("GET", "channels/followers") => Followers(q["broadcaster_id"], q["user_id"], first),
                ("GET", "subscriptions") => Subscriptions(q["broadcaster_id"], first),
                ("POST", "channels/commercial") => Commercial(body),
                ("POST", "raids") => Raid(q["from_broadcaster_id"], q["to_broadcaster_id"]),
                ("POST", "streams/markers") => Marker(body),
                ("POST", "clips") => Clip(q["broadcaster_id"]),
                ("GET", "chat/badges/global") => Data(_data.Badges.Select(b => BadgeJson(b.Key, b.Value))),
                ("GET", "chat/badges") => _users.Any(u => q["broadcaster_id"] == u.Id) ? Data([]) : Error(400, "Invalid broadcaster_id"),
                _ => Error(404, "Not Found"),
            };
    }

    private static IResult Data(IEnumerable<object> items, int status = 200) =>
        Results.Json(new { data = items.ToArray() }, statusCode: status);

    private static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value.ToString() : null;

    private string GameName(string id) => _data.Categories.FirstOrDefault(c => c.Id == id)?.Name ?? "";

    private object UserJson(User u) => new
    {
        id = u.Id, login = u.Login, display_name = u.Name, broadcaster_type = u == _streamer ? _data.BroadcasterType : "",
        profile_image_url = $"https://static-cdn.jtvnw.net/jtv_user_pictures/{u.Login}-profile_image-300x300.png", view_count = 0,
    };

    private object ChannelJson(User u) => new
    {
        broadcaster_id = u.Id, broadcaster_login = u.Login, broadcaster_name = u.Name, broadcaster_language = "en",
        game_id = u.GameId, game_name = GameName(u.GameId), title = u.Title, delay = 0, tags = Array.Empty<string>(),
    };

    private static object CategoryJson(Category c) =>
        new { id = c.Id, name = c.Name, box_art_url = $"https://static-cdn.jtvnw.net/ttv-boxart/{c.Id}-{{width}}x{{height}}.jpg", igdb_id = "" };

    private object StreamJson(User u) => new
    {
        id = "4" + u.Id, user_id = u.Id, user_login = u.Login, user_name = u.Name, game_id = u.GameId, game_name = GameName(u.GameId),
        type = "live", title = u.Title, viewer_count = u.Viewers, started_at = u.LiveSince, language = "en",
        thumbnail_url = $"https://static-cdn.jtvnw.net/previews-ttv/live_user_{u.Login}-{{width}}x{{height}}.jpg", tags = Array.Empty<string>(), is_mature = false,
    };

    private static object BadgeJson(string set, string title) => new
    {
        set_id = set,
        versions = new[] { new
        {
            id = "1", title, description = title,
            image_url_1x = $"https://static-cdn.jtvnw.net/badges/v1/{set}/1", image_url_2x = $"https://static-cdn.jtvnw.net/badges/v1/{set}/2",
            image_url_4x = $"https://static-cdn.jtvnw.net/badges/v1/{set}/3",
        } },
    };

    /// <summary>Changes the game and/or title that the body names; Twitch answers 204.</summary>
    private IResult ModifyChannel(string broadcasterId, JsonElement body)
    {
        if (broadcasterId != _streamer.Id)
            return Error(400, "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
        string gameId = Text(body, "game_id"), title = Text(body, "title");
        if (gameId is not (null or "") && GameName(gameId) == "")
            return Error(400, "The ID in game_id is not valid.");
        if (title == "")
            return Error(400, "The title may not be empty.");
        _streamer.GameId = gameId ?? _streamer.GameId;
        _streamer.Title = title ?? _streamer.Title;
        Console.WriteLine($"channel: {GameName(_streamer.GameId)} | {_streamer.Title}");
        return Results.NoContent();
    }

    private IResult Followers(string broadcasterId, string userId, int first)
    {
        var followers = broadcasterId != _streamer.Id ? [] : _data.Followers.Select(ByLogin).Where(u => userId == null || u.Id == userId).ToArray();
        // Entries carry no followed_at and pagination no cursor, unlike Twitch, which gives each
        // follow's time and a cursor when more followers remain.
        var data = followers.Take(first).Select(u => new { user_id = u.Id, user_login = u.Login, user_name = u.Name });
        return Results.Json(new { data, total = followers.Length, pagination = new { } });
    }

    private IResult Subscriptions(string broadcasterId, int first)
    {
        if (broadcasterId != _streamer.Id)
            return Error(400, "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
        var data = _data.Subscribers.Select(s => (User: ByLogin(s.Key), Tier: s.Value)).Select(s => new
        {
            broadcaster_id = _streamer.Id, broadcaster_login = _streamer.Login, broadcaster_name = _streamer.Name,
            gifter_id = "", gifter_login = "", gifter_name = "", is_gift = false,
            plan_name = "Tier " + s.Tier[0], tier = s.Tier, user_id = s.User.Id, user_name = s.User.Name, user_login = s.User.Login,
        }).ToArray();
        return Results.Json(new { data = data.Take(first), total = data.Length, pagination = new { } });
    }

    private IResult Commercial(JsonElement body)
    {
        if (Text(body, "broadcaster_id") != _streamer.Id)
            return Error(400, "The ID in broadcaster_id must match the user ID found in the request's OAuth token.");
        if (_streamer.LiveSince == null)
            return Error(400, "To start a commercial, the broadcaster must be streaming live.");
        var wait = _nextAd - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
            return Error(400, $"The broadcaster may not run another commercial for {Math.Ceiling(wait.TotalSeconds)} seconds.");
        _nextAd = DateTime.UtcNow.AddSeconds(AdCooldown);
        var length = Math.Clamp(int.TryParse(Text(body, "length"), out var l) ? l : 30, 1, 180);
        return Data([new { length, message = "", retry_after = AdCooldown }]);
    }

    private IResult Raid(string from, string to)
    {
        if (from != _streamer.Id)
            return Error(400, "The ID in from_broadcaster_id must match the user ID found in the request's OAuth token.");
        if (!_users.Any(u => u.Id == to && u != _streamer))
            return Error(400, "The ID in to_broadcaster_id is not valid.");
        return Data([new { created_at = DateTime.UtcNow, is_mature = false }]);
    }

    private IResult Marker(JsonElement body)
    {
        if (Text(body, "user_id") != _streamer.Id)
            return Error(400, "The ID in user_id must match the user ID found in the request's OAuth token.");
        if (_streamer.LiveSince is not DateTime since)
            return Error(404, "The user is not streaming live.");
        return Data([new { id = NewKey(), created_at = DateTime.UtcNow, description = Text(body, "description") ?? "", position_seconds = (int)(DateTime.UtcNow - since).TotalSeconds }]);
    }

    private IResult Clip(string broadcasterId)
    {
        if (!_users.Any(u => u.Id == broadcasterId && u.LiveSince != null))
            return Error(404, "The broadcaster is not streaming live.");
        var id = NewKey();
        return Data([new { id, edit_url = $"https://clips.twitch.tv/{id}/edit" }], 202);
    }
}
