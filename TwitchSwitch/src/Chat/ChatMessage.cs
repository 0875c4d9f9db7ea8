using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Twitch_Switch.Chat
{
    /// <summary>
    /// One line of the chat overlay. Colours are hex strings and images URLs, so the model holds
    /// no WPF type; the overlay's item template turns them into brushes and images.
    /// </summary>
    public sealed class ChatMessage
    {
        public ChatPlatform Platform { get; init; }
        public ChatMessageKind Kind { get; init; }
        public DateTime Time { get; init; } = DateTime.Now;
        public string DisplayName { get; init; } = "";
        public string NameColor { get; init; } = ChatColors.Text;
        public ChatBadge[] Badges { get; init; } = Array.Empty<ChatBadge>();
        public List<ChatToken> Tokens { get; init; } = new();

        public string TimeText => Time.ToString("HH:mm");
        public string PlatformMarker => Platform switch
        {
            ChatPlatform.YouTube => "YT",
            ChatPlatform.Kick => "KICK",
            _ => "TW",
        };
        public string PlatformColor => ChatColors.DefaultNameColor(Platform.ToString());

        public static ChatMessage Error(ChatPlatform platform, string text) => new()
        {
            Platform = platform,
            Kind = ChatMessageKind.Error,
            Tokens = Words(text, ChatColors.Error).ToList(),
        };

        /// <summary>Splits text at white space into word tokens, so the overlay can wrap between them.</summary>
        public static IEnumerable<ChatToken> Words(string text, string colorHex) =>
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => new ChatToken(word, colorHex, null));
    }

    /// <summary>A word of a message, or an emote when EmoteUrl is set (Text is then its name).</summary>
    public sealed record ChatToken(string Text, string Color, string? EmoteUrl);

    /// <summary>A badge shown as its image, or as its title when there is no image.</summary>
    public sealed record ChatBadge(string Title, string? ImageUrl);

    public static class ChatColors
    {
        public const string Text = "#FFFFFF";
        public const string Error = "#FF6B6B";

        /// <summary>Name colour for users who chose none, in the platform's own colour.</summary>
        public static string DefaultNameColor(string platform) => platform switch
        {
            nameof(ChatPlatform.YouTube) => "#FF4E45",
            nameof(ChatPlatform.Kick) => "#53FC18",
            _ => "#A970FF",
        };
    }

    /// <summary>What the three chat clients share: the reconnect loop and websocket text frames.</summary>
    internal static class ChatConnection
    {
        /// <summary>
        /// Runs one session after another until cancelled. A failure or an ended session is shown
        /// as an error line (the same text only once until a message comes through) and retried
        /// after the delay.
        /// </summary>
        public static async Task RunAsync(ChatPlatform platform, Func<Action<ChatMessage>, Task> session,
            Action<ChatMessage> onMessage, TimeSpan retryDelay, CancellationToken ct)
        {
            string? lastError = null;
            while (!ct.IsCancellationRequested)
            {
                string text;
                try
                {
                    await session(message =>
                    {
                        lastError = null;
                        onMessage(message);
                    }).ConfigureAwait(false);
                    text = $"{platform}: chat connection ended, reconnecting.";
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    text = $"{platform}: {ex.Message}";
                }
                if (text != lastError) onMessage(ChatMessage.Error(platform, text));
                lastError = text;
                try
                {
                    await Task.Delay(retryDelay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>Reads one whole text message; null when the server closes the socket.</summary>
        public static async Task<string?> ReceiveTextAsync(ClientWebSocket socket, CancellationToken ct)
        {
            var buffer = new byte[8192];
            using var text = new System.IO.MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(text.ToArray());
        }

        public static Task SendTextAsync(ClientWebSocket socket, string text, CancellationToken ct) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
    }
}
