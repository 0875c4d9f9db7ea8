/*
 * Plain data for a go-live notification: user, type, message and a default flag.
 */
namespace Twitch_Switch.Models;

public class GoLiveNotification
{
    public string user_id { get; set; }
    public string notification_type { get; set; }
    public string message { get; set; }
    public bool is_default { get; set; }
}
