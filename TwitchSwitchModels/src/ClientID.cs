/*
 * Supplies a client ID and client secret as static, read-only string properties.
 */
namespace Twitch_Switch.Models
{
    public class ClientID
    {
        public ClientID()
        {
        }

        /// <summary>
        /// Get-only with an initializer, so the value is fixed when the type initializes.
        /// </summary>
        public static string ID { get; } = "YOUR_CLIENT_ID";
        public static string Client_Secret { get; } = "YOUR_CLIENT_SECRET";

    }
}
