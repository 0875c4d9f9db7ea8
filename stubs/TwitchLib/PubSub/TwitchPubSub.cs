// Part of the TwitchLib replacement written for Twitch Switch: the PubSub websocket.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TwitchLib.Communication;
using TwitchLib.Communication.Clients;

namespace TwitchLib.PubSub
{
    /// <summary>
    /// Collects the topics asked for, connects, keeps the connection with a PING every four minutes
    /// (Twitch wants one at least every five) and sends LISTEN for the topics with SendTopics.
    /// </summary>
    public class TwitchPubSub
    {
        private readonly WebSocketClient _socket = new();
        private readonly List<string> _topics = new();
        private Timer _ping;

        public event EventHandler OnPubSubServiceConnected;
        public event EventHandler OnPubSubServiceClosed;

        public TwitchPubSub()
        {
            _socket.OnClosed += () =>
            {
                _ping?.Dispose();
                OnPubSubServiceClosed?.Invoke(this, EventArgs.Empty);
            };
        }

        public void ListenToFollows(string channelId) => _topics.Add("following." + channelId);
        public void ListenToSubscriptions(string channelId) => _topics.Add("channel-subscribe-events-v1." + channelId);
        public void ListenToBitsEventsV2(string channelId) => _topics.Add("channel-bits-events-v2." + channelId);
        public void ListenToChannelPoints(string channelId) => _topics.Add("channel-points-channel-v1." + channelId);
        public void ListenToRaid(string channelId) => _topics.Add("raid." + channelId);

        /// <summary>Returns at once; OnPubSubServiceConnected (or OnPubSubServiceClosed) follows.</summary>
        public void Connect()
        {
            _ = ConnectAsync();
        }

        public void SendTopics(string oauth)
        {
            _socket.Send(JsonConvert.SerializeObject(new
            {
                type = "LISTEN",
                nonce = Guid.NewGuid().ToString("N"),
                data = new { topics = _topics, auth_token = oauth }
            }));
        }

        private async Task ConnectAsync()
        {
            try
            {
                await _socket.ConnectAsync(TwitchAddress.For("wss://pubsub-edge.twitch.tv", "pubsub"));
            }
            catch (Exception)
            {
                OnPubSubServiceClosed?.Invoke(this, EventArgs.Empty);
                return;
            }
            _ping = new Timer(_ => _socket.Send("{\"type\":\"PING\"}"), null, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(4));
            OnPubSubServiceConnected?.Invoke(this, EventArgs.Empty);
        }
    }
}
