using System.Collections.Concurrent;
using System.Text.Json;
using Twitch_Switch.Chat;
using TwitchHelix;
using TwitchLib.Api;
using TwitchSwitch.Tests.TwitchHelix;
using Xunit;

namespace TwitchSwitch.Tests.Chat;

/// <summary>
/// Tests that share this collection name never run in parallel with one another.
/// </summary>
[Collection("TWITCHLIB_BASE_URL")]
public class ChatClientTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task TwitchChatMessageReachesTheOverlayWithItsTagsBadgesAndEmotes()
    {
        using var standIn = new TwitchAtStandIn();
        var token = standIn.Twitch.IssueToken("client1", "chat:read", "chat:edit");
        using var cts = new CancellationTokenSource(Timeout);
        // ChatAssets finds the badges through /oauth2/validate and Helix at the stand-in.
        var assets = new ChatAssets();
        await assets.LoadAsync(token, "client1", cts.Token);
        var got = new TaskCompletionSource<ChatMessage>();
        var listening = new TwitchChatClient(assets).ListenAsync("Streamer", () => token, m => got.TrySetResult(m), cts.Token);

        // The program's chat client sends (TwitchHelixApi.ConnectChatClient); the stand-in relays the
        // message to the other connections joined to the channel, so it is sent until the overlay has joined.
        // Twitch counts emote positions in code points: the emoji before Kappa is one.
        var sender = await new TwitchHelixApi(new TwitchAPI(), token, "client1").ConnectChatClient("streamer");
        // Each pass sends once and waits up to 200 ms; copies sent before the overlay has joined
        // are lost, and any extra copies that arrive later do nothing, since TrySetResult keeps
        // only the first message.
        while (!got.Task.IsCompleted)
        {
            sender.SendMessage("streamer", "\U0001F600 Kappa hi", false);
            await Task.WhenAny(got.Task, Task.Delay(200, cts.Token));
        }
        var message = await got.Task;
        // Cancelling ends the listener; awaiting it makes sure it has finished before the
        // assertions.
        cts.Cancel();
        await listening;

        Assert.Equal(ChatMessageKind.User, message.Kind);
        Assert.Equal(("Streamer", "#1E90FF"), (message.DisplayName, message.NameColor));
        var badge = Assert.Single(message.Badges);
        Assert.Equal("Broadcaster", badge.Title);
        Assert.NotNull(badge.ImageUrl);
        // The text splits at spaces into three tokens; only Kappa is an emote, while the emoji
        // stays plain text with no URL.
        Assert.Equal(new[] { "\U0001F600", "Kappa", "hi" }, message.Tokens.Select(t => t.Text));
        Assert.Null(message.Tokens[0].EmoteUrl);
        Assert.Contains("/emoticons/v2/25/", message.Tokens[1].EmoteUrl);
        Assert.Null(message.Tokens[2].EmoteUrl);
    }

    [Fact]
    public void KickSlugComesFromANameOrAChannelUrl()
    {
        Assert.Equal("somestreamer", KickChatClient.NormaliseSlug("  SomeStreamer "));
        Assert.Equal("somestreamer", KickChatClient.NormaliseSlug("https://kick.com/SomeStreamer/videos?tab=1"));
        // Empty input stays empty rather than failing.
        Assert.Equal("", KickChatClient.NormaliseSlug(""));
    }

    [Fact]
    public async Task KickChatEventOfTheLookedUpRoomBecomesAMessage()
    {
        string? subscribe = null;
        // The handler serves both steps the client takes: a plain HTTP channel lookup answering
        // chatroom 42, then the WebSocket on which it greets the client, records the subscribe
        // frame and pushes one chat event.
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
            // The message travels inside the event as a JSON string, so it is serialized twice,
            // the way Pusher frames carry their data.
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
            // Waiting for one more frame keeps the socket open until the client closes it or the
            // test ends.
            await LocalServer.ReceiveAsync(socket);
        });
        long room = 0;
        var got = new TaskCompletionSource<ChatMessage>();
        using var cts = new CancellationTokenSource(Timeout);
        var client = new KickChatClient { ApiBase = server.Http, SocketUri = server.Ws("app/key") };

        // The third argument receives the chatroom ID that was looked up over HTTP, checked as 42
        // below.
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
        // The [emote:37226:KEKW] code becomes a token named KEKW whose URL is built from 37226.
        Assert.Equal(new[] { "hi", "KEKW", "there" }, message.Tokens.Select(t => t.Text));
        Assert.Equal("https://files.kick.com/emotes/37226/fullsize", message.Tokens[1].EmoteUrl);
    }

    [Fact]
    public async Task YoutubeLiveChatAnswerBecomesMessages()
    {
        var bodies = new ConcurrentQueue<string>();
        using var server = new LocalServer(async context =>
        {
            if (context.Request.HttpMethod == "GET")
            {
                // The page holds two continuations: the client must take C1 from the live chat
                // renderer rather than OTHER, and the key and client version from ytcfg.
                Assert.Equal("/@streamer/live", context.Request.Url!.AbsolutePath);
                // A continuation of another part of the page comes before the live chat's.
                await LocalServer.ReplyAsync(context,
                    "<script>var ytcfg={\"INNERTUBE_API_KEY\":\"KEY\",\"client\":{\"clientVersion\":\"2.2024\"}};" +
                    "var ytInitialData={\"comments\":{\"continuation\":\"OTHER\"},\"conversationBar\":{\"liveChatRenderer\":" +
                    "{\"continuations\":[{\"reloadContinuationData\":{\"continuation\":\"C1\"}}]}}};</script>");
                return;
            }
            // Every POST must carry the API key from the page; each body is kept for the check
            // below.
            Assert.Equal("KEY", context.Request.QueryString["key"]);
            bodies.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            // Every poll gets this same answer: two text messages and a ticker action the test
            // expects to yield no message, with C2 as the next continuation after 1000 ms.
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
            // The second message completes the wait; later polls may add more messages before the
            // cancellation lands.
            if (messages.Count == 2) two.TrySetResult();
        }, cts.Token);
        await two.Task.WaitAsync(cts.Token);
        cts.Cancel();
        await listening;

        using (var body = JsonDocument.Parse(bodies.First()))
        {
            // The first poll must send the live chat's continuation and the client version taken
            // from the page.
            Assert.Equal("C1", body.RootElement.GetProperty("continuation").GetString());
            Assert.Equal("2.2024", body.RootElement.GetProperty("context").GetProperty("client").GetProperty("clientVersion").GetString());
        }
        var first = messages.First();
        Assert.Equal(ChatPlatform.YouTube, first.Platform);
        Assert.Equal("Fan", first.DisplayName);
        Assert.Equal("Moderator", Assert.Single(first.Badges).Title);
        // Text runs are split into words, and the emoji run becomes a token named by its first
        // shortcut, with the last thumbnail as its URL.
        Assert.Equal(new[] { "nice", "run", ":wave:" }, first.Tokens.Select(t => t.Text));
        Assert.Equal("http://img/large", first.Tokens[2].EmoteUrl);
        Assert.Equal("Other", messages.Last().DisplayName);
    }
}
