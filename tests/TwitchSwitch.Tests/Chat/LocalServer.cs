/*
 * Runs an HttpListener on a loopback port and hands every accepted request to the caller's
 * handler. Each request gets its own task, so a handler can upgrade to a websocket or answer JSON
 * with the static helpers. The accept loop ends when Dispose closes the listener and
 * GetContextAsync throws.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace TwitchSwitch.Tests.Chat;

/// <summary>A small HTTP and websocket server on 127.0.0.1 for the chat client tests.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalServer(Func<HttpListenerContext, Task> handle)
    {
        // Port 0 lets the OS choose a free port; the probe releases it so the HttpListener can
        // then bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Http = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Http.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request runs on its own task, so a handler that keeps a websocket open does
                // not hold up further accepts.
                _ = Task.Run(() => handle(context));
            }
        });
    }

    public Uri Http { get; }
    public Uri Ws(string path) => new($"ws://127.0.0.1:{Http.Port}/{path}");

    public static async Task<string> ReceiveAsync(WebSocket socket)
    {
        // One ReceiveAsync call fills at most 8192 bytes, and only the byte count it reports is
        // decoded.
        var buffer = new byte[8192];
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    public static Task SendAsync(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    public static async Task ReplyAsync(HttpListenerContext context, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
