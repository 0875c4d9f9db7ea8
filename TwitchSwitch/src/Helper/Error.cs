namespace Twitch_Switch.Helper;

public static class Error
{
    /// <summary>
    /// Writes the context and the whole exception (type, message, stack trace) to the log.
    /// </summary>
    public static void NewError(string context, Exception ex)
    {
        Logger.Log($"ERROR {context}: {ex}");
    }
}
