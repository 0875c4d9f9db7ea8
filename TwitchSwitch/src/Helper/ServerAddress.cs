namespace Twitch_Switch.Helper;

/// <summary>
/// Points the program's fixed server addresses at other servers (the stand-ins under stubs/):
/// TWITCHSWITCH_BACKEND_URL moves the back-end and hub addresses, TWITCHLIB_BASE_URL the Twitch ones
/// (e.g. http://127.0.0.1:5100). The address keeps its path and query and takes the variable's scheme,
/// host and port (ws/wss for a websocket address). When the variable is not set, nothing changes.
/// </summary>
public static class ServerAddress
{
    public static string Backend(string address) => Move(address, "TWITCHSWITCH_BACKEND_URL");

    public static string Twitch(string address) => Move(address, "TWITCHLIB_BASE_URL");

    private static string Move(string address, string variable)
    {
        var target = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(target))
            return address;
        var to = new Uri(target);
        var scheme = address.StartsWith("ws") ? (to.Scheme == "https" ? "wss" : "ws") : to.Scheme;
        var pathStart = address.IndexOf('/', address.IndexOf("://", StringComparison.Ordinal) + 3);
        return $"{scheme}://{to.Authority}" + (pathStart < 0 ? "" : address.Substring(pathStart));
    }
}
