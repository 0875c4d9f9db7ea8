/*
 * Defines a chat feed as an observable message collection the UI can bind to, with calls to
 * restart it, stop it and inject a test message.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using Twitch_Switch;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Twitch_Switch.Twitch;
using TwitchLib.Api.Core.Enums;
using TwitchLib.Api.Helix.Models.Chat.GetChatters;

namespace Twitch_Switch.Chat;

public enum ChatMessageKind { User, Info, Error }

public interface IChatService
{
    ObservableCollection<ChatMessage> Messages { get; }
    void Restart();
    void Stop();
    void AddTestMessage();
}
