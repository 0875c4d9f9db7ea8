/*
 * Extends Token with a lifetime and type; it counts as expired under 600.
 */
namespace OAuth.Core
{
    public class AccessTokenObject : Token
    {
        public int expires_in { get; set; }
        public string token_type { get; set; }
        public bool IsExpired()
            => expires_in < 600;
    }
}
