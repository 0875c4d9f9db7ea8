using Twitch_Switch.Properties;

namespace Twitch_Switch.Helper;

public static class ShowRating
{
    /// <summary>
    /// Game switches while live before the rate-this-app prompt shows.
    /// </summary>
    private const int SwitchesUntilRating = 10;

    /// <summary>
    /// Counts one game switch while live (Settings.TimeUntilRating). The prompt is turned on once,
    /// when the count reaches the limit; the count then stays, so a prompt closed by RateThisApp
    /// does not come back.
    /// </summary>
    public static void CalculateTimeUntilRating()
    {
        if (Settings.Default.TimeUntilRating >= SwitchesUntilRating)
            return;
        Settings.Default.TimeUntilRating++;
        if (Settings.Default.TimeUntilRating == SwitchesUntilRating)
            Settings.Default.ShowRateThisApp = true;
    }
}
