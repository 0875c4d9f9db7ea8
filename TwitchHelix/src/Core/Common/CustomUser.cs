namespace TwitchHelix.Core.Common
{
    /// <summary>
    /// A user in the channel's chat with its kind.
    /// </summary>
    public class CustomUser
    {
        public string Username { get; }
        public UserType UserType { get; }

        public CustomUser(string username, UserType userType)
        {
            Username = username;
            UserType = userType;
        }
    }
}
