namespace Twitch_Switch
{
    internal enum MonitorOptions : uint
    {
        /// <summary>
        /// With this flag, a point outside every monitor yields no handle instead of a fallback
        /// monitor.
        /// </summary>
        MONITOR_DEFAULTTONULL = 0x00000000,

        // method to check which monitor to focus
        MONITOR_DEFAULTTOPRIMARY = 0x00000001,
        MONITOR_DEFAULTTONEAREST = 0x00000002
    }
}
