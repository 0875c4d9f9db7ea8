// Part of the TwitchLib replacement written for Twitch Switch: Twitch chat over IRC on a websocket.
using System;
using System.Collections.Generic;
using TwitchLib.Client.Events;
using TwitchLib.Client.Interfaces;
using TwitchLib.Client.Models;
using TwitchLib.Communication;
using TwitchLib.Communication.Clients;
using TwitchLib.Communication.Events;

namespace TwitchLib.Client
{
    /// <summary>
    /// Logs in with CAP/PASS/NICK, answers PING with PONG, joins the channel given to Initialize once
    /// Twitch welcomes it (001) and reports its own JOINs.
    /// </summary>
    public class TwitchClient : ITwitchClient
    {
        private readonly WebSocketClient _socket = new();
        private readonly HashSet<string> _joined = new();
        private ConnectionCredentials _credentials;
        private string _channel;

        public event EventHandler<OnConnectedArgs> OnConnected;
        public event EventHandler<OnJoinedChannelArgs> OnJoinedChannel;
        public event EventHandler<OnErrorEventArgs> OnError;

        public TwitchClient()
        {
            _socket.OnMessage += Receive;
            _socket.OnError += ex => OnError?.Invoke(this, new OnErrorEventArgs { Exception = ex });
        }

        public void Initialize(ConnectionCredentials credentials, string channel)
        {
            _credentials = credentials;
            _channel = channel;
        }

        public bool Connect()
        {
            try
            {
                _socket.ConnectAsync(TwitchAddress.For("wss://irc-ws.chat.twitch.tv:443", "irc")).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new OnErrorEventArgs { Exception = ex });
                return false;
            }
            _socket.Send("CAP REQ :twitch.tv/membership twitch.tv/tags twitch.tv/commands");
            _socket.Send("PASS " + _credentials.TwitchOAuth);
            _socket.Send("NICK " + _credentials.TwitchUsername);
            return true;
        }

        /// <summary>Without overrideCheck a channel already joined is not joined again.</summary>
        public void JoinChannel(string channel, bool overrideCheck = false)
        {
            channel = channel.ToLowerInvariant();
            // Sends JOIN without checking whether the socket is connected or welcomed; TwitchLib
            // throws when the client is not connected.
            if (_joined.Add(channel) || overrideCheck)
                _socket.Send("JOIN #" + channel);
        }

        /// <summary>A dry run sends nothing.</summary>
        public void SendMessage(string channel, string message, bool dryRun = false)
        {
            if (!dryRun)
                _socket.Send("PRIVMSG #" + channel.ToLowerInvariant() + " :" + message);
        }

        /// <summary>
        /// Only PING, 001 and this account's own JOIN lines are acted on. Any other line, including
        /// chat PRIVMSG, raises no event here, whereas TwitchLib raises events such as
        /// OnMessageReceived for them.
        /// </summary>
        private void Receive(string text)
        {
            foreach (var raw in text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
            {
                // [@tags ][:prefix ]COMMAND params
                var line = raw.StartsWith('@') ? raw[(raw.IndexOf(' ') + 1)..] : raw;
                var prefix = string.Empty;
                if (line.StartsWith(':'))
                {
                    prefix = line[1..line.IndexOf(' ')];
                    line = line[(line.IndexOf(' ') + 1)..];
                }
                var command = line.Split(' ')[0];
                if (command == "PING")
                {
                    _socket.Send("PONG" + line[4..]);
                }
                else if (command == "001")
                {
                    if (!string.IsNullOrWhiteSpace(_channel))
                        JoinChannel(_channel);
                    OnConnected?.Invoke(this, new OnConnectedArgs());
                }
                else if (command == "JOIN" && prefix.Split('!')[0] == _credentials.TwitchUsername)
                {
                    OnJoinedChannel?.Invoke(this, new OnJoinedChannelArgs { Channel = line[(line.IndexOf('#') + 1)..].Trim() });
                }
            }
        }
    }
}

namespace TwitchLib.Client.Interfaces
{
    public interface ITwitchClient
    {
        event EventHandler<OnConnectedArgs> OnConnected;
        event EventHandler<OnJoinedChannelArgs> OnJoinedChannel;
        void Initialize(ConnectionCredentials credentials, string channel);
        bool Connect();
        void JoinChannel(string channel, bool overrideCheck = false);
        void SendMessage(string channel, string message, bool dryRun = false);
    }
}

namespace TwitchLib.Client.Models
{
    public class ConnectionCredentials
    {
        /// <summary>Lower case, as IRC NICK wants it.</summary>
        public string TwitchUsername { get; }
        /// <summary>"oauth:" and the token.</summary>
        public string TwitchOAuth { get; }

        public ConnectionCredentials(string twitchUsername, string twitchOAuth)
        {
            TwitchUsername = twitchUsername.ToLowerInvariant();
            TwitchOAuth = twitchOAuth.StartsWith("oauth:") ? twitchOAuth : "oauth:" + twitchOAuth;
        }
    }
}

namespace TwitchLib.Client.Events
{
    /// <summary>
    /// Empty in this stub; TwitchLib's version gives the bot user name and the channel joined on
    /// connect.
    /// </summary>
    public class OnConnectedArgs : EventArgs
    {
    }

    public class OnJoinedChannelArgs : EventArgs
    {
        /// <summary>The channel name without '#'.</summary>
        public string Channel { get; set; }
    }
}

namespace TwitchLib.Client.Enums
{
    /// <summary>Commercial lengths in seconds; the program casts them from int.</summary>
    public enum CommercialLength
    {
        Seconds30 = 30,
        Seconds60 = 60,
        Seconds90 = 90,
        Seconds120 = 120,
        Seconds150 = 150,
        Seconds180 = 180
    }
}
