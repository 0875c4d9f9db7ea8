namespace Twitch_Switch.Helper;

public static class Null
{
    public static bool IsNull(object? value) => value == null;
}
