namespace TwitchHelix.Core.Common
{
    /// <summary>
    /// A kind of chat user ("broadcaster", "moderator", "User", ...) and the id the program gives it.
    /// </summary>
    public class UserType
    {
        public string Type { get; }
        public string ID { get; }

        public UserType(string type, string id)
        {
            Type = type;
            ID = id;
        }
    }
}
