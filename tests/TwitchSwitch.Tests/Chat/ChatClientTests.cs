using System.Collections.Concurrent;
using System.Text.Json;
using Twitch_Switch.Chat;
using Xunit;

namespace TwitchSwitch.Tests.Chat;

public class ChatClientTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public void Words_splits_text_at_white_space_into_tokens_of_the_colour()
    {
        var tokens = ChatMessage.Words("  Hello   world\tagain ", "#ABCDEF").ToList();

        Assert.Equal(new[] { "Hello", "world", "again" }, tokens.Select(t => t.Text));
        Assert.All(tokens, t => Assert.Equal("#ABCDEF", t.Color));
        Assert.All(tokens, t => Assert.Null(t.EmoteUrl));
    }

    [Fact]
    public async Task Twitch_privmsg_with_tags_becomes_a_message_after_login_and_pong()
    {
        var lines = new ConcurrentQueue<string>();
        using var server = new LocalServer(async context =>
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            for (int i = 0; i < 4; i++) lines.Enqueue(await LocalServer.ReceiveAsync(socket));
            await LocalServer.SendAsync(socket, "PING :tmi.twitch.tv\r\n");
            lines.Enqueue(await LocalServer.ReceiveAsync(socket));
            // Twitch counts emote positions in code points: the emoji before Kappa is one.
            await LocalServer.SendAsync(socket,
                "@badges=broadcaster/1,subscriber/12;color=#1E90FF;display-name=Streamer;emotes=25:2-6 " +
                ":streamer!streamer@streamer.tmi.twitch.tv PRIVMSG #streamer :\U0001F600 Kappa hi\r\n");
            await LocalServer.ReceiveAsync(socket);
        });
        var got = new TaskCompletionSource<ChatMessage>();
        using var cts = new CancellationTokenSource(Timeout);
        var client = new TwitchChatClient(new ChatAssets()) { ServerUri = server.Ws("") };

        var listening = client.ListenAsync("Streamer", () => "secret", m => got.TrySetResult(m), cts.Token);
        var message = await got.Task.WaitAsync(cts.Token);
        cts.Cancel();
        await listening;

        Assert.Contains("CAP REQ :twitch.tv/tags twitch.tv/commands", lines);
        Assert.Contains("PASS oauth:secret", lines);
        Assert.Contains("NICK streamer", lines);
        Assert.Contains("JOIN #streamer", lines);
        Assert.Contains("PONG :tmi.twitch.tv", lines);
        Assert.Equal(ChatMessageKind.User, message.Kind);
        Assert.Equal("Streamer", message.DisplayName);
        Assert.Equal("#1E90FF", message.NameColor);
        Assert.Equal(new[] { "broadcaster", "subscriber" }, message.Badges.Select(b => b.Title));
        Assert.Equal(new[] { "\U0001F600", "Kappa", "hi" }, message.Tokens.Select(t => t.Text));
        Assert.Null(message.Tokens[0].EmoteUrl);
        Assert.Contains("/emoticons/v2/25/", message.Tokens[1].EmoteUrl);
        Assert.Null(message.Tokens[2].EmoteUrl);
    }

    [Fact]
    public void Kick_slug_comes_from_a_name_or_a_channel_url()
    {
        Assert.Equal("somestreamer", KickChatClient.NormaliseSlug("  SomeStreamer "));
        Assert.Equal("somestreamer", KickChatClient.NormaliseSlug("https://kick.com/SomeStreamer/videos?tab=1"));
        Assert.Equal("", KickChatClient.NormaliseSlug(""));
    }

    [Fact]
    public async Task Kick_chat_event_of_the_looked_up_room_becomes_a_message()
    {
        string? subscribe = null;
        using var server = new LocalServer(async context =>
        {
            if (!context.Request.IsWebSocketRequest)
            {
                Assert.Equal("/api/v2/channels/streamer", context.Request.Url!.AbsolutePath);
                await LocalServer.ReplyAsync(context, "{\"id\":7,\"chatroom\":{\"id\":42}}");
                return;
            }
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await LocalServer.SendAsync(socket,
                "{\"event\":\"pusher:connection_established\",\"data\":\"{\\\"socket_id\\\":\\\"1.2\\\"}\"}");
            subscribe = await LocalServer.ReceiveAsync(socket);
            string data = JsonSerializer.Serialize(new
            {
                id = "m1",
                chatroom_id = 42,
                content = "hi [emote:37226:KEKW] there",
                type = "message",
                sender = new
                {
                    username = "Viewer",
                    identity = new { color = "#FF8800", badges = new[] { new { type = "subscriber", text = "Subscriber" } } },
                },
            });
            await LocalServer.SendAsync(socket, JsonSerializer.Serialize(new
            {
                @event = @"App\Events\ChatMessageEvent",
                data,
                channel = "chatrooms.42.v2",
            }));
            await LocalServer.ReceiveAsync(socket);
        });
        long room = 0;
        var got = new TaskCompletionSource<ChatMessage>();
        using var cts = new CancellationTokenSource(Timeout);
        var client = new KickChatClient { ApiBase = server.Http, SocketUri = server.Ws("app/key") };

        var listening = client.ListenAsync("streamer", null, id => room = id, m => got.TrySetResult(m), cts.Token);
        var message = await got.Task.WaitAsync(cts.Token);
        cts.Cancel();
        await listening;

        Assert.Equal(42, room);
        Assert.Contains("\"channel\":\"chatrooms.42.v2\"", subscribe);
        Assert.Equal(ChatPlatform.Kick, message.Platform);
        Assert.Equal("Viewer", message.DisplayName);
        Assert.Equal("#FF8800", message.NameColor);
        Assert.Equal("Subscriber", Assert.Single(message.Badges).Title);
        Assert.Equal(new[] { "hi", "KEKW", "there" }, message.Tokens.Select(t => t.Text));
        Assert.Equal("https://files.kick.com/emotes/37226/fullsize", message.Tokens[1].EmoteUrl);
    }

    [Fact]
    public async Task Youtube_live_chat_answer_becomes_messages()
    {
        var bodies = new ConcurrentQueue<string>();
        using var server = new LocalServer(async context =>
        {
            if (context.Request.HttpMethod == "GET")
            {
                Assert.Equal("/@streamer/live", context.Request.Url!.AbsolutePath);
                // A continuation of another part of the page comes before the live chat's.
                await LocalServer.ReplyAsync(context,
                    "<script>var ytcfg={\"INNERTUBE_API_KEY\":\"KEY\",\"client\":{\"clientVersion\":\"2.2024\"}};" +
                    "var ytInitialData={\"comments\":{\"continuation\":\"OTHER\"},\"conversationBar\":{\"liveChatRenderer\":" +
                    "{\"continuations\":[{\"reloadContinuationData\":{\"continuation\":\"C1\"}}]}}};</script>");
                return;
            }
            Assert.Equal("KEY", context.Request.QueryString["key"]);
            bodies.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            await LocalServer.ReplyAsync(context, """
                {"continuationContents":{"liveChatContinuation":{
                  "continuations":[{"timedContinuationData":{"continuation":"C2","timeoutMs":1000}}],
                  "actions":[
                    {"addChatItemAction":{"item":{"liveChatTextMessageRenderer":{
                      "authorName":{"simpleText":"Fan"},
                      "message":{"runs":[{"text":"nice run "},{"emoji":{"emojiId":"e1","shortcuts":[":wave:"],
                        "image":{"thumbnails":[{"url":"http://img/small"},{"url":"http://img/large"}]}}}]},
                      "authorBadges":[{"liveChatAuthorBadgeRenderer":{"tooltip":"Moderator"}}]}}}},
                    {"addLiveChatTickerItemAction":{"item":{}}},
                    {"addChatItemAction":{"item":{"liveChatTextMessageRenderer":{
                      "authorName":{"simpleText":"Other"},"message":{"runs":[{"text":"hello"}]}}}}}
                  ]}}}
                """);
        });
        var messages = new ConcurrentQueue<ChatMessage>();
        var two = new TaskCompletionSource();
        using var cts = new CancellationTokenSource(Timeout);
        var client = new YoutubeChatClient { BaseUri = server.Http };

        var listening = client.ListenAsync("@streamer", m =>
        {
            messages.Enqueue(m);
            if (messages.Count == 2) two.TrySetResult();
        }, cts.Token);
        await two.Task.WaitAsync(cts.Token);
        cts.Cancel();
        await listening;

        using (var body = JsonDocument.Parse(bodies.First()))
        {
            Assert.Equal("C1", body.RootElement.GetProperty("continuation").GetString());
            Assert.Equal("2.2024", body.RootElement.GetProperty("context").GetProperty("client").GetProperty("clientVersion").GetString());
        }
        var first = messages.First();
        Assert.Equal(ChatPlatform.YouTube, first.Platform);
        Assert.Equal("Fan", first.DisplayName);
        Assert.Equal("Moderator", Assert.Single(first.Badges).Title);
        Assert.Equal(new[] { "nice", "run", ":wave:" }, first.Tokens.Select(t => t.Text));
        Assert.Equal("http://img/large", first.Tokens[2].EmoteUrl);
        Assert.Equal("Other", messages.Last().DisplayName);
    }
}
