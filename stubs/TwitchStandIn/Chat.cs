// Part of the stand-in for Twitch (not Twitch): chat as IRC over a websocket (/irc) and PubSub (/pubsub).
// Chat logs in with a token this stand-in issued (PASS oauth:…, NICK the streamer), sends the tags when
// asked with CAP REQ, joins channels and relays a PRIVMSG to the other connections joined
// to that channel, with the badges, colour, display name and emote positions (in code points) of the
// sender. PubSub answers LISTEN with RESPONSE (ERR_BADAUTH for a token it did not issue) and PING with PONG.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TwitchStandIn;

public sealed partial class TwitchServer
{
    private sealed class ChatConnection(WebSocket socket)
    {
        public readonly WebSocket Socket = socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly HashSet<string> Channels = new();
        public string Token, Nick;
        public bool Tags;
    }

    private readonly List<ChatConnection> _chat = new();

    private async Task IrcAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
        var me = new ChatConnection(await http.WebSockets.AcceptWebSocketAsync());
        lock (_lock) _chat.Add(me);
        try
        {
            string frame;
            while ((frame = await ReceiveAsync(me.Socket)) != null)
                foreach (var line in frame.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                    if (!await IrcLineAsync(me, line))
                        return;
        }
        catch (Exception) { } // the client went away
        finally { lock (_lock) _chat.Remove(me); }
    }

    /// <summary>Answers one line; false ends the connection.</summary>
    private async Task<bool> IrcLineAsync(ChatConnection me, string line)
    {
        var parts = line.Split(' ', 2);
        string command = parts[0].ToUpperInvariant(), rest = parts.Length > 1 ? parts[1] : "";
        var text = rest.Contains(" :") ? rest[(rest.IndexOf(" :") + 2)..] : rest.TrimStart(':');
        switch (command)
        {
            case "CAP":
                me.Tags = text.Split(' ').Contains("twitch.tv/tags");
                await SendLineAsync(me, ":tmi.twitch.tv CAP * ACK :" + text);
                break;
            case "PASS":
                me.Token = rest.StartsWith("oauth:") ? rest[6..] : rest;
                break;
            case "NICK":
                var grant = Find(me.Token);
                if (grant == null || !grant.Scopes.Contains("chat:read") || rest.ToLowerInvariant() != _streamer.Login)
                {
                    await SendLineAsync(me, ":tmi.twitch.tv NOTICE * :Login authentication failed");
                    return false;
                }
                me.Nick = _streamer.Login;
                await SendLineAsync(me, $":tmi.twitch.tv 001 {me.Nick} :Welcome, GLHF!");
                break;
            case "JOIN" when me.Nick != null:
                foreach (var channel in rest.Split(',').Select(c => c.Trim().TrimStart('#').ToLowerInvariant()))
                {
                    lock (_lock) me.Channels.Add(channel);
                    await SendLineAsync(me, $":{me.Nick}!{me.Nick}@{me.Nick}.tmi.twitch.tv JOIN #{channel}");
                }
                break;
            case "PRIVMSG" when me.Nick != null:
                var to = rest.Split(' ')[0].TrimStart('#').ToLowerInvariant();
                Console.WriteLine($"#{to} <{me.Nick}> {text}");
                var message = $":{me.Nick}!{me.Nick}@{me.Nick}.tmi.twitch.tv PRIVMSG #{to} :{text}";
                string tags;
                ChatConnection[] others;
                lock (_lock)
                {
                    tags = $"@badges={(to == me.Nick ? "broadcaster/1" : "")};color={_data.ChatColor};display-name={_streamer.Name};emotes={EmotesTag(text)} ";
                    others = _chat.Where(c => c != me && c.Channels.Contains(to)).ToArray();
                }
                foreach (var other in others)
                {
                    try { await SendLineAsync(other, other.Tags ? tags + message : message); }
                    catch (Exception) { } // that client is gone
                }
                break;
        }
        return true;
    }

    /// <summary>The emotes tag: "id:start-end,start-end/id:…", positions in code points as Twitch counts them.</summary>
    private string EmotesTag(string text)
    {
        var found = new Dictionary<string, List<string>>();
        var at = 0;
        foreach (var word in text.Split(' '))
        {
            var length = word.EnumerateRunes().Count();
            if (_data.Emotes.TryGetValue(word, out var id))
                (found.TryGetValue(id, out var ranges) ? ranges : found[id] = new()).Add($"{at}-{at + length - 1}");
            at += length + 1;
        }
        return string.Join('/', found.Select(e => e.Key + ":" + string.Join(',', e.Value)));
    }

    private async Task PubSubAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
        var me = new ChatConnection(await http.WebSockets.AcceptWebSocketAsync());
        try
        {
            string text;
            while ((text = await ReceiveAsync(me.Socket)) != null)
            {
                var message = JsonNode.Parse(text);
                var type = (string)message?["type"];
                if (type == "PING")
                    await SendAsync(me, "{\"type\":\"PONG\"}");
                else
                    await SendAsync(me, JsonSerializer.Serialize(new
                    {
                        type = "RESPONSE", nonce = (string)message?["nonce"] ?? "",
                        error = type != "LISTEN" ? "ERR_BADMESSAGE" : Find((string)message["data"]?["auth_token"]) == null ? "ERR_BADAUTH" : "",
                    }));
            }
        }
        catch (Exception) { } // the client went away
    }

    private static Task SendLineAsync(ChatConnection to, string line) => SendAsync(to, line + "\r\n");

    private static async Task SendAsync(ChatConnection to, string text)
    {
        await to.SendLock.WaitAsync();
        try { await to.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { to.SendLock.Release(); }
    }

    /// <summary>One whole text message; null once the client closes or the stand-in stops.</summary>
    private async Task<string> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, _app.Lifetime.ApplicationStopping);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
        }
    }
}
