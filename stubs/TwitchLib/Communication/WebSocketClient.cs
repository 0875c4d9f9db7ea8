// Part of the TwitchLib replacement written for Twitch Switch: the websocket that chat and PubSub use.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TwitchLib.Communication.Events
{
    public class OnErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }
}

namespace TwitchLib.Communication.Clients
{
    /// <summary>
    /// A text websocket: sends in the order asked, hands every whole message to OnMessage and says
    /// OnClosed once the connection ends. Failures go to OnError.
    /// </summary>
    internal class WebSocketClient
    {
        private readonly ClientWebSocket _socket = new();
        private readonly object _sendLock = new();
        private Task _sending = Task.CompletedTask;

        public event Action<string> OnMessage;
        public event Action OnClosed;
        public event Action<Exception> OnError;

        public async Task ConnectAsync(string address)
        {
            await _socket.ConnectAsync(new Uri(address), CancellationToken.None);
            _ = Task.Run(ReceiveAsync);
        }

        /// <summary>
        /// Messages go out without throttling, unlike TwitchLib's client, which can cap how many
        /// messages are sent in a period.
        /// </summary>
        public void Send(string text)
        {
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
            lock (_sendLock)
            {
                _sending = _sending
                    .ContinueWith(_ => _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap()
                    .ContinueWith(t => { if (t.Exception != null) OnError?.Invoke(t.Exception.InnerException); });
            }
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    OnMessage?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex);
            }
            // Nothing reconnects after this in the stub, whereas TwitchLib's websocket client
            // reconnects under its reconnection policy.
            OnClosed?.Invoke();
        }
    }
}
