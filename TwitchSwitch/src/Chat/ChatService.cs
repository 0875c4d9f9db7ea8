/*
 * Gathers chat from Twitch, YouTube and Kick into one observable message list of capped length.
 * Restart cancels the previous run, then starts a listener for each configured platform. All
 * listeners share a new cancellation token and deliver messages through Add. Both Add and the Kick
 * chatroom cache update run on the UI dispatcher, because the UI is bound to the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Twitch_Switch.Properties;

namespace Twitch_Switch.Chat
{
    /// <summary>
    /// Owns the chat feed: starts/stops the platform listeners and caps the message history.
    /// </summary>
    public sealed class ChatService : IChatService
    {
        private readonly ChatAssets _assets = new ChatAssets();

        /// <summary>
        /// Token source for the current set of listeners; null before the first Restart and after
        /// Stop.
        /// </summary>
        private CancellationTokenSource? _cts;

        public ObservableCollection<ChatMessage> Messages { get; } = new();

        /// <summary>(Re)starts listeners for the currently enabled platforms.</summary>
        public void Restart()
        {
            // Stopping first cancels the token given to the previous listeners before new ones
            // start with a fresh one.
            Stop();
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            Settings settings = Settings.Default;

            if (settings.ChatTwitchEnabled)
            {
                string username = settings.Username;
                // An empty token or username, or the literal anonymous name, counts as not logged
                // in, and an error message goes into the feed instead of starting the client.
                if (string.IsNullOrWhiteSpace(settings.AccessToken) ||
                    string.IsNullOrWhiteSpace(username) ||
                    username == "anonymous")
                {
                    Add(ChatMessage.Error(ChatPlatform.Twitch, "Twitch: not logged in."));
                }
                else
                {
                    _assets.LoadAsync(settings.AccessToken, Models.ClientID.ID, token);
                    new TwitchChatClient(_assets).ListenAsync(
                        username,
                        () => Settings.Default.AccessToken,
                        Add,
                        token);
                }
            }

            if (!string.IsNullOrWhiteSpace(settings.ChatYoutubeChannel))
            {
                new YoutubeChatClient().ListenAsync(settings.ChatYoutubeChannel, Add, token);
            }

            string kickSlug = KickChatClient.NormaliseSlug(settings.ChatKickChannel);
            if (!string.IsNullOrWhiteSpace(kickSlug))
            {
                // A stored chatroom id is reused only if it is positive and was saved for this
                // same slug; after a channel change, null is passed.
                long? cachedRoom = settings.ChatKickChatroomId > 0 &&
                                   settings.ChatKickChatroomSlug == kickSlug
                    ? settings.ChatKickChatroomId
                    : null;
                new KickChatClient().ListenAsync(
                    kickSlug,
                    cachedRoom,
                    id => OnUi(() =>
                    {
                        Settings.Default.ChatKickChatroomSlug = kickSlug;
                        Settings.Default.ChatKickChatroomId = id;
                    }),
                    Add,
                    token);
            }
        }

        public void Stop()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        public void AddTestMessage()
        {
            // Next(3) yields 0, 1 or 2, so the platform is the enum value with one of those
            // numbers.
            ChatPlatform platform = (ChatPlatform)Random.Shared.Next(3);
            Add(new ChatMessage
            {
                Platform = platform,
                DisplayName = "TestUser",
                NameColor = ChatColors.DefaultNameColor(platform.ToString()),
                Badges = new[] { new ChatBadge("SUB", null) },
                Tokens = ChatMessage.Words(
                    "This is a test message to check font size, wrapping and the " +
                    "background of the chat overlay.", ChatColors.Text).ToList(),
            });
        }

        private void Add(ChatMessage message)
        {
            OnUi(() =>
            {
                Messages.Add(message);
                // The cap never drops below 5: a setting of 0 or 3 keeps 5 messages, and with 200
                // set, adding the 201st removes the oldest at index 0.
                int max = Math.Max(5, Settings.Default.ChatMaxMessages);
                while (Messages.Count > max)
                {
                    Messages.RemoveAt(0);
                }
            });
        }

        /// <summary>
        /// The collection is bound from the UI thread, so everything — including test
        /// messages and listener callbacks — must mutate it there.
        /// </summary>
        private static void OnUi(Action action)
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // With no application dispatcher the action is dropped, not run on the calling thread.
            if (dispatcher == null)
            {
                return; // shutting down
            }

            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // From another thread the action is queued without waiting, so the caller returns
                // before the message appears.
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
