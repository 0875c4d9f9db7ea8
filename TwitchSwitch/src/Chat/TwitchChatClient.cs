using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Twitch_Switch.Helper;

namespace Twitch_Switch.Chat
{
    /// <summary>
    /// Reads the user's own Twitch chat over IRC on a websocket, with the tags for name colour,
    /// badges and emotes.
    /// </summary>
    public sealed class TwitchChatClient
    {
        private readonly ChatAssets _assets;

        public TwitchChatClient(ChatAssets assets)
        {
            _assets = assets;
        }

        private const string TwitchChat = "wss://irc-ws.chat.twitch.tv:443";
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

        /// <summary>Twitch's chat server; with TWITCHLIB_BASE_URL set, its /irc (as the TwitchLib replacement's chat).</summary>
        public Uri ServerUri { get; set; } =
            new Uri(ServerAddress.Twitch(TwitchChat) is var moved && moved != TwitchChat ? moved + "/irc" : TwitchChat);

        /// <summary>
        /// Listens until cancelled. The token is read again for every connection, so a reconnect
        /// logs in with the newest one.
        /// </summary>
        public Task ListenAsync(string user, Func<string> token, Action<ChatMessage> onMessage, CancellationToken ct) =>
            ChatConnection.RunAsync(ChatPlatform.Twitch,
                deliver => SessionAsync(user.ToLowerInvariant(), token(), deliver, ct),
                onMessage, RetryDelay, ct);

        private async Task SessionAsync(string user, string token, Action<ChatMessage> onMessage, CancellationToken ct)
        {
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(ServerUri, ct).ConfigureAwait(false);
            foreach (var line in new[]
                     {
                         "CAP REQ :twitch.tv/tags twitch.tv/commands",
                         "PASS oauth:" + token,
                         "NICK " + user,
                         "JOIN #" + user,
                     })
            {
                await ChatConnection.SendTextAsync(socket, line, ct).ConfigureAwait(false);
            }

            string? frame;
            while ((frame = await ChatConnection.ReceiveTextAsync(socket, ct).ConfigureAwait(false)) != null)
            {
                // One frame can hold several lines.
                foreach (var line in frame.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.StartsWith("PING"))
                    {
                        await ChatConnection.SendTextAsync(socket, "PONG" + line[4..], ct).ConfigureAwait(false);
                        continue;
                    }
                    var (tags, prefix, command, text) = Parse(line);
                    switch (command)
                    {
                        case "PRIVMSG":
                            onMessage(ToMessage(tags, prefix, text));
                            break;
                        case "NOTICE":
                            onMessage(ChatMessage.Error(ChatPlatform.Twitch, "Twitch: " + text));
                            break;
                        case "RECONNECT":
                            // The server asks for a new connection; the session ends and reconnects.
                            return;
                    }
                }
            }
        }

        /// <summary>Splits "@tags :prefix COMMAND params :text" into its parts.</summary>
        private static (Dictionary<string, string> tags, string prefix, string command, string text) Parse(string line)
        {
            var tags = new Dictionary<string, string>();
            if (line.StartsWith('@'))
            {
                int end = line.IndexOf(' ');
                foreach (var tag in line[1..end].Split(';'))
                {
                    int eq = tag.IndexOf('=');
                    if (eq > 0) tags[tag[..eq]] = tag[(eq + 1)..];
                }
                line = line[(end + 1)..];
            }
            string prefix = "";
            if (line.StartsWith(':'))
            {
                int end = line.IndexOf(' ');
                prefix = line[1..end];
                line = line[(end + 1)..];
            }
            int textAt = line.IndexOf(" :");
            string text = textAt >= 0 ? line[(textAt + 2)..] : "";
            string command = line.Split(' ')[0];
            return (tags, prefix, command, text);
        }

        private ChatMessage ToMessage(Dictionary<string, string> tags, string prefix, string text)
        {
            // "/me" messages come wrapped as CTCP ACTION.
            if (text.StartsWith("\u0001ACTION ") && text.EndsWith('\u0001')) text = text[8..^1];

            string name = tags.GetValueOrDefault("display-name") ?? "";
            if (name.Length == 0) name = prefix.Split('!')[0];
            string color = tags.GetValueOrDefault("color") ?? "";

            var badges = new List<ChatBadge>();
            foreach (var badge in (tags.GetValueOrDefault("badges") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = badge.Split('/');
                string version = parts.Length > 1 ? parts[1] : "";
                // An unresolved badge shows its set id as text.
                badges.Add(_assets.TryGetBadge(parts[0], version, out var url, out var title)
                    ? new ChatBadge(title, url)
                    : new ChatBadge(parts[0], null));
            }

            return new ChatMessage
            {
                Platform = ChatPlatform.Twitch,
                DisplayName = name,
                NameColor = color.Length > 0 ? color : ChatColors.DefaultNameColor(nameof(ChatPlatform.Twitch)),
                Badges = badges.ToArray(),
                Tokens = Tokens(text, tags.GetValueOrDefault("emotes") ?? ""),
            };
        }

        /// <summary>
        /// The emotes tag ("25:0-4,12-16/1902:6-10") marks Twitch emotes by position; the words
        /// between them may be 7TV, BTTV or FFZ emotes from ChatAssets.
        /// </summary>
        private List<ChatToken> Tokens(string text, string emotes)
        {
            var ranges = new List<(int start, int end, string id)>();
            foreach (var emote in emotes.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = emote.IndexOf(':');
                if (colon < 0) continue;
                foreach (var range in emote[(colon + 1)..].Split(','))
                {
                    var ends = range.Split('-');
                    if (ends.Length == 2 && int.TryParse(ends[0], out int start) && int.TryParse(ends[1], out int end))
                        ranges.Add((start, end, emote[..colon]));
                }
            }
            ranges.Sort();

            // Twitch counts positions in code points; at[i] is where code point i starts in the string.
            var at = new List<int>();
            for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1) at.Add(i);
            at.Add(text.Length);

            var tokens = new List<ChatToken>();
            int next = 0;
            foreach (var (start, end, id) in ranges)
            {
                if (start < next || end + 1 >= at.Count) continue;
                tokens.AddRange(Words(text[at[next]..at[start]]));
                tokens.Add(new ChatToken(text[at[start]..at[end + 1]], ChatColors.Text,
                    "https://static-cdn.jtvnw.net/emoticons/v2/" + id + "/default/dark/2.0"));
                next = end + 1;
            }
            tokens.AddRange(Words(text[at[next]..]));
            return tokens;
        }

        private IEnumerable<ChatToken> Words(string text) =>
            ChatMessage.Words(text, ChatColors.Text)
                .Select(word => _assets.TryGetEmote(word.Text, out var url) ? word with { EmoteUrl = url } : word);
    }
}
