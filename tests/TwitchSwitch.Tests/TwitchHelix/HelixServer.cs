using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TwitchSwitch.Tests.TwitchHelix;

/// <summary>
/// A Helix server on 127.0.0.1 for the tests. It answers a request from Answers (key: method and
/// raw URL, e.g. "GET /helix/users?login=somename"), anything else with 200 and empty data, and keeps
/// every request. While it runs, TWITCHLIB_BASE_URL points the TwitchLib replacement at it.
/// </summary>
sealed class HelixServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, (int Status, string Json)> Answers { get; } = new();
    public ConcurrentQueue<(string Request, string Body, string ClientId, string Authorization)> Requests { get; } = new();

    public HelixServer()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Environment.SetEnvironmentVariable("TWITCHLIB_BASE_URL", $"http://127.0.0.1:{port}");
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request.HttpMethod + " " + context.Request.RawUrl;
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            Requests.Enqueue((request, body, context.Request.Headers["Client-Id"], context.Request.Headers["Authorization"]));
            var (status, json) = Answers.TryGetValue(request, out var answer) ? answer : (200, "{\"data\":[]}");
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TWITCHLIB_BASE_URL", null);
        _listener.Close();
    }
}
