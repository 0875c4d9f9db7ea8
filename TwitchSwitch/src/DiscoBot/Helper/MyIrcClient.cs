/*
 * Keeps one process-wide Twitch chat connection in static state. Connect stores the credentials
 * and starts the socket. The OnConnected handler then logs in and joins the channel, and OnJoin
 * starts listening, so login and join happen only once the connection is up. SendMessage and
 * Disconnect act on the same shared client.
 */
using Meebey.SmartIrc4net;
using System;
using System.Diagnostics;

namespace DiscoBot.Helper
{
    public class MyIrcClient
    {
        private static string Channel;
        private static string Username;
        private static string Token;
        public static IrcClient Irc { get; set; }

        public static void Connect(string username, string channel, string token)
        {
            Channel = channel;
            Username = username;
            Token = token;
            // Only the first call, or the first after Disconnect, builds a client. Later calls
            // just replace the stored name, channel and token, which SendMessage then uses.
            if (Irc == null)
            {
                // The token goes out as the password, so the connection is TLS (port 6697).
                Irc = new IrcClient { UseSsl = true };
                Irc.OnConnected += Irc_OnConnected;
                Irc.OnJoin += Irc_OnJoin;
                Irc.Connect(new string[] { "irc.chat.twitch.tv" }, 6697);
            }
        }

        private static void Irc_OnJoin(object sender, JoinEventArgs e)
        {
            Debug.WriteLine("Joined: " + Channel);
            Irc.Listen(false);
            Debug.WriteLine("Listening...");
        }

        private static void Irc_OnConnected(object sender, EventArgs e)
        {
            Debug.WriteLine("Connected to IRC: " + Irc.IsConnected.ToString());
            // The token is sent as the login password with the "oauth:" prefix that Twitch chat
            // expects.
            Irc.Login(Username, String.Empty, 0, Username, "oauth:" + Token);
            Debug.WriteLine("Logged in");
            Debug.WriteLine("Trying to join: " + Channel);
            Irc.RfcJoin("#" + Channel);
        }
        
        public static void Disconnect()
        {
            if (Irc == null)
                return;
            if (Irc.IsConnected)
                Irc.Disconnect();
            // Clearing the reference lets the next Connect create a fresh client.
            Irc = null;
            Debug.WriteLine("Disconnected from IRC");
        }

        public static void SendMessage(string message, string channel = null)
        {
            // A given channel replaces the stored one, so later calls without it keep sending
            // there. Irc must already have been set by Connect.
            if (channel != null)
                Channel = channel;
            string myMessage = ("#" + Channel);
            Irc.SendMessage(SendType.Message, myMessage, message);
        }
    }
}
