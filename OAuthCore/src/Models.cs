/*
 * Data shapes for the OAuth flow. Scope holds permission strings, some in underscore form and some
 * in colon form, while Token and ValidateTokenResponse mirror JSON replies that Newtonsoft binds
 * by property name. Their snake_case property names match the JSON keys directly, so renaming one
 * stops that key from binding.
 */
namespace OAuth.Core
{
    /// <summary>
    /// Property names do not always mirror their values: channel_moderate yields channel:moderate.
    /// The first twelve are get-only; the rest have public setters, so any code can change a value
    /// for the whole process.
    /// </summary>
    public class Scope
    {
        public static string channel_editor { get; } = "channel_editor";
        public static string channel_read { get; } = "channel_read";
        public static string channel_commercial { get; } = "channel_commercial";
        public static string channel_subscriptions { get; } = "channel_subscriptions";
        public static string channel_moderate { get; } = "channel:moderate";
        public static string user_follows_edit { get; } = "user_follows_edit";
        public static string chat_login { get; } = "chat_login";
        public static string ChatRead { get; } = "chat:read";
        public static string ChatEdit { get; } = "chat:edit";
        public static string WhispersRead { get; } = "whispers:read";
        public static string WhispersEdit { get; } = "whispers:edit";
        public static string BitsRead { get; } = "bits:read";

        public static string Redemptions { get; set; } = "channel:read:redemptions";

        public static string UserReadFollows { get; set; } = "user:read:follows";

        public static string ChannelEditCommercial { get; set; } = "channel:edit:commercial";

        public static string ChannelReadSubscriptions { get; set; } = "channel:read:subscriptions";

        public static string UserReadSubscriptions { get; set; } = "user:read:subscriptions";

        public static string ChannelManageBroadcast { get; set; } = "channel:manage:broadcast";

        public static string ChannelManagePredictions { get; set; } = "channel:manage:predictions";

        public static string ModeratorManageBanned_users { get; set; } = "moderator:manage:banned_users";

        public static string ChannelManageRaids { get; set; } = "channel:manage:raids";

        public static string ModeratorReadChatters { get; set; } = "moderator:read:chatters";

        public static string ModeratorReadFollowers { get; set; } = "moderator:read:followers";

        public static string ChannelManageVips { get; set; } = "channel:manage:vips";

        public static string ChannelManageModerators { get; set; } = "channel:manage:moderators";

        public static string ModeratorManageShoutouts { get; set; } = "moderator:manage:shoutouts";

        public static string UserWriteChat { get; set; } = "user:write:chat";

        public static string UserReadChat { get; set; } = "user:read:chat";
    }

    /// <summary>
    /// Base for AccessTokenObject; scope binds a JSON array of strings.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string[] scope { get; set; }
    }

    /// <summary>
    /// Read from the validate endpoint's reply; MyOAuth compares its expires_in against 1200 to
    /// decide whether to refresh.
    /// </summary>
    public class ValidateTokenResponse
    {
        public string client_id { get; set; }
        public string login { get; set; }
        public string[] scopes { get; set; }
        public string user_id { get; set; }
        public int expires_in { get; set; }
    }
}
