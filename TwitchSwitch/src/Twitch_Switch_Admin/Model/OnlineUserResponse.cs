/*
 * Plain data holder pairing an integer id with an integer count.
 */
namespace Twitch_Switch_Admin.Model
{
    public class OnlineUserResponse
    {
        public int id { get; set; }
        public int count { get; set; }
    }
}
