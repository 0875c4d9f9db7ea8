// A stand-in for Twitch Switch's own back end and its remote-control hub, written for the program's
// tests and tries; it is not the real back end. It answers the requests the program sends (ApiClient's
// api/... calls, the games list, options, promotions, games_create, the update feed and the SignalR hub
// hubapi/obs, see ObsHub.cs) from its data file (data.json) and from what the program reported, all
// kept in memory. Sign-in codes and refresh tokens are exchanged at Twitch's token endpoint,
// {TWITCHLIB_BASE_URL}/oauth2/token (https://id.twitch.tv when unset), with the client id and secret.
// Start: dotnet run --project stubs/BackendStandIn -- [port] [--ClientId id] [--ClientSecret secret]
//        [--UpdateVersion 1.2.0] [--Installer path]      (port 5100 by default)
// Lines typed on its console are sent to the program as hub commands: Method streamer [arguments].
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Twitch_Switch.Models;

namespace BackendStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        using var backend = new BackendServer(args.Length > 0 && int.TryParse(args[0], out var port) ? port : 5100, args);
        Console.WriteLine($"Back-end stand-in on {backend.Url} (set TWITCHSWITCH_BACKEND_URL to it). Type hub commands, "
            + "e.g. SetScene alice \"Scene 2\", SetMute alice Mic/Aux true, StartStream alice; Ctrl+C stops it.");
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
                backend.Command(line).GetAwaiter().GetResult();
        }) { IsBackground = true }.Start();
        backend.WaitForShutdown();
    }
}

public sealed class BackendServer : IDisposable
{
    private static readonly HttpClient Http = new();
    private static readonly TimeSpan OnlineFor = TimeSpan.FromMinutes(5); // the program reports every minute
    private readonly WebApplication _app;
    private readonly Action<string> _print;
    private readonly JObject _data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
    private readonly object _lock = new(); // guards _data, _jwts and _users
    private readonly Dictionary<string, DateTime> _jwts = new();
    private readonly Dictionary<string, (JObject User, DateTime Seen)> _users = new();
    internal readonly Dictionary<string, string> Streamers = new(); // streamer name -> hub connection id (lock it)

    public string Url { get; }

    /// <summary>Starts listening on localhost; port 0 takes a free 127.0.0.1 port (see Url).</summary>
    public BackendServer(int port = 0, string[] args = null, Action<string> print = null)
    {
        _print = print ?? Console.WriteLine;
        var builder = WebApplication.CreateSlimBuilder(args ?? []);
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(port == 0 ? "http://127.0.0.1:0" : $"http://localhost:{port}");
        builder.Services.AddSingleton(this);
        builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
        _app = builder.Build();
        var config = _app.Configuration;
        var version = config["UpdateVersion"] ?? (string)_data["update"]["version"];
        var installer = config["Installer"] ?? (string)_data["update"]["installer"];

        var api = _app.MapGroup("/api");
        api.MapPost("/auth/app-token", async (HttpRequest r) =>
            (string)(await Body(r))["AppSecret"] == (config["AppSecret"] ?? "YOUR_APP_SECRET") ? NewJwt() : Results.Unauthorized());
        api.MapPost("/twitch/redeemcode", (HttpRequest r) => Twitch(r, body => new()
            { ["grant_type"] = "authorization_code", ["code"] = (string)body["code"], ["redirect_uri"] = (string)body["redirectUri"] }));
        api.MapPost("/twitch/refreshtoken", (HttpRequest r) => Twitch(r, body => new()
            { ["grant_type"] = "refresh_token", ["refresh_token"] = (string)body["refreshToken"] }));

        api.MapPost("/user", async (HttpRequest r) =>
        {
            var user = (await Body(r))["user"] as JObject;
            var name = (string)user?["name"];
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest();
            lock (_lock)
            {
                user["id"] = _users.TryGetValue(name, out var known) ? known.User["id"] : _users.Count + 1;
                user["date"] = DateTime.UtcNow.ToString("o");
                _users[name] = (user, DateTime.UtcNow);
                return Inner(new { id = (int)user["id"], count = Online().Count });
            }
        });
        api.MapPost("/useronline", () => { lock (_lock) return Inner(Online().Count); });
        api.MapPost("/livestreamuser", () => { lock (_lock) return Inner(Online()); });

        api.MapGet("/promotion", () => Json(_data["promotions"]));
        api.MapPost("/clicks", async (HttpRequest r) =>
        {
            var id = (int?)(await Body(r))["teilnehmer_id"];
            lock (_lock) return Json(new JArray(_data["promotions"].Where(p => (int)p["ID"] == id)));
        });
        api.MapPost("/count", async (HttpRequest r) =>
        {
            var id = (int?)(await Body(r))["teilnehmer_id"];
            lock (_lock)
            {
                var promotion = _data["promotions"].FirstOrDefault(p => (int)p["ID"] == id);
                if (promotion == null) return Results.NotFound();
                promotion["Clicks"] = ((int?)promotion["Clicks"] ?? 0) + 1;
                return Results.Ok();
            }
        });

        _app.MapGet("/GamesCollection.json", () => Json(_data["games"]));
        api.MapGet("/options", () => Json(_data["options"]));
        api.MapPost("/games_create", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var (application, exe) = ((string)body["application"], (string)body["exeName"]);
            if (string.IsNullOrWhiteSpace(application) || string.IsNullOrWhiteSpace(exe)) return Results.BadRequest();
            var game = new JObject { ["category"] = body["category"], ["application"] = application, ["boxArtUrl"] = body["boxArtUrl"],
                ["executables"] = new JObject { ["win32"] = new JArray(new[] { exe, (string)body["client"] }.Where(e => !string.IsNullOrWhiteSpace(e))) } };
            lock (_lock)
            {
                var games = (JArray)_data["games"];
                if (games.Any(g => string.Equals((string)g["application"], application, StringComparison.OrdinalIgnoreCase)))
                    return Results.Conflict();
                games.Add(game);
            }
            _print($"games_create: {application} ({exe}) by {body["username"]}");
            return Results.Content(game.ToString(Formatting.None), "application/json", statusCode: 201);
        });

        _app.MapGet("/app/update.xml", (HttpRequest r) => Results.Content(new XElement("item",
            new XElement("version", version), new XElement("url", $"{r.Scheme}://{r.Host}/app/{Path.GetFileName(installer)}"),
            new XElement("mandatory", false)).ToString(), "application/xml"));
        _app.MapGet("/app/{file}", (string file) => !string.IsNullOrEmpty(installer) && file == Path.GetFileName(installer) && File.Exists(installer)
            ? Results.File(Path.GetFullPath(installer), "application/octet-stream") : Results.NotFound());

        _app.MapHub<ObsHub>("/hubapi/obs");
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    /// <summary>Blocks until Ctrl+C or SIGTERM stops the stand-in.</summary>
    public void WaitForShutdown() => _app.WaitForShutdown();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    internal void Print(string streamer, string method, params object[] args) =>
        _print(string.Join(" ", new[] { streamer, method }.Concat(args.Select(a => JsonConvert.SerializeObject(a)))));

    /// <summary>
    /// A typed line, "Method streamer [arguments]", sent to the streamer's program as that hub command.
    /// A quoted argument is a string, {...} (to the end of the line) a JSON object, true/false a bool,
    /// a number a number, anything else a string: Command alice Greet {"text":"hi"}.
    /// </summary>
    public async Task Command(string line)
    {
        var words = Regex.Matches(line, "\"([^\"]*)\"|(\\{.*\\})|(\\S+)");
        if (words.Count < 2)
        {
            _print("Type: Method streamer [arguments], e.g. SetScene alice \"Scene 2\"");
            return;
        }
        var streamer = Text(words[1]);
        string connection;
        lock (Streamers) Streamers.TryGetValue(streamer, out connection);
        if (connection == null)
        {
            _print($"{streamer} is not registered");
            return;
        }
        var args = words.Skip(2).Select(w => w.Groups[1].Success ? w.Groups[1].Value
            : w.Groups[2].Success ? JObject.Parse(w.Value)
            : bool.TryParse(w.Value, out var b) ? b
            : long.TryParse(w.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
            : double.TryParse(w.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (object)w.Value).ToArray();
        await _app.Services.GetRequiredService<IHubContext<ObsHub>>().Clients.Client(connection).SendCoreAsync(Text(words[0]), args);
    }

    private static string Text(Match word) => word.Groups[1].Success ? word.Groups[1].Value : word.Value;

    private static async Task<JObject> Body(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    private IResult Json(JToken value)
    {
        lock (_lock) return Results.Content(value.ToString(Formatting.None), "application/json");
    }

    /// <summary>ApiClient reads these bodies as a JSON string that holds JSON.</summary>
    private static IResult Inner(object value) =>
        Results.Content(JsonConvert.SerializeObject(JsonConvert.SerializeObject(value)), "application/json");

    private List<JObject> Online() => _users.Values.Where(u => DateTime.UtcNow - u.Seen < OnlineFor).Select(u => u.User).ToList();

    private IResult NewJwt()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTime.UtcNow.AddHours(1);
        lock (_lock) _jwts[token] = expiresAt;
        return Results.Json(new { token, expiresAt });
    }

    /// <summary>Exchanges at Twitch's token endpoint for a caller with a JWT of this back end; Twitch's answer
    /// (the token or its error) goes back as it came.</summary>
    private async Task<IResult> Twitch(HttpRequest request, Func<JObject, Dictionary<string, string>> form)
    {
        var bearer = request.Headers.Authorization.ToString();
        lock (_lock)
            if (!bearer.StartsWith("Bearer ") || !_jwts.TryGetValue(bearer[7..], out var expires) || expires < DateTime.UtcNow)
                return Results.Unauthorized();
        var fields = form(await Body(request));
        fields["client_id"] = _app.Configuration["ClientId"] ?? ClientID.ID;
        fields["client_secret"] = _app.Configuration["ClientSecret"] ?? ClientID.Client_Secret;
        var twitch = Environment.GetEnvironmentVariable("TWITCHLIB_BASE_URL");
        using var response = await Http.PostAsync((string.IsNullOrWhiteSpace(twitch) ? "https://id.twitch.tv" : twitch.TrimEnd('/'))
            + "/oauth2/token", new FormUrlEncodedContent(fields));
        return Results.Content(await response.Content.ReadAsStringAsync(), "application/json", statusCode: (int)response.StatusCode);
    }
}
