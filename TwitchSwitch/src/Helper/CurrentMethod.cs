using System.Runtime.CompilerServices;

namespace Twitch_Switch.Helper;

public static class CurrentMethod
{
    /// <summary>
    /// The name of the calling method; the compiler fills it in, so it is right in async methods too.
    /// </summary>
    public static string GetCurrentMethod([CallerMemberName] string caller = "") => caller;
}
