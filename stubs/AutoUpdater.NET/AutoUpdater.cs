// AutoUpdater.NET replacement written for this program (Twitch Switch): only the members it calls.
// Start reads the update feed <item><version/><url/><changelog/><mandatory/></item>, compares its version
// with the entry assembly's and raises CheckForUpdateEvent; DownloadUpdate fetches the installer, starts it
// and raises ApplicationExitEvent.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public enum Mode { Normal }

    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }
        public Version InstalledVersion { get; set; }
        public string CurrentVersion { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public string DownloadURL { get; set; }
        public string ChangelogURL { get; set; }
        public bool Mandatory { get; set; }
    }

    public static class AutoUpdater
    {
        private static readonly HttpClient Http = new HttpClient();

        public static string AppTitle { get; set; }
        /// <summary>Makes every update mandatory, whatever the feed says.</summary>
        public static bool Mandatory { get; set; }
        public static Mode UpdateMode { get; set; }
        public static bool RunUpdateAsAdmin { get; set; }
        public static bool ShowSkipButton { get; set; }
        public static bool ShowRemindLaterButton { get; set; }
        /// <summary>Set false by the program; Start never waits for the check.</summary>
        public static bool Synchronous { get; set; }
        public static bool ReportErrors { get; set; }

        public static event Action<UpdateInfoEventArgs> CheckForUpdateEvent;
        public static event Action ApplicationExitEvent;

        /// <summary>Checks the feed at appCast; the event is raised on the caller's context (the UI thread).</summary>
        public static void Start(string appCast) => _ = Check(appCast);

        private static async Task Check(string appCast)
        {
            var args = new UpdateInfoEventArgs { InstalledVersion = Assembly.GetEntryAssembly().GetName().Version };
            try
            {
                var feed = new XmlDocument();
                feed.LoadXml(await Http.GetStringAsync(appCast));
                args.CurrentVersion = feed.SelectSingleNode("item/version")?.InnerText.Trim();
                args.DownloadURL = feed.SelectSingleNode("item/url")?.InnerText.Trim();
                args.ChangelogURL = feed.SelectSingleNode("item/changelog")?.InnerText.Trim();
                bool.TryParse(feed.SelectSingleNode("item/mandatory")?.InnerText, out var mandatory);
                args.Mandatory = mandatory || Mandatory;
                args.IsUpdateAvailable = Version.Parse(args.CurrentVersion) > args.InstalledVersion;
            }
            catch (Exception ex)
            {
                args.Error = ex;
            }
            CheckForUpdateEvent?.Invoke(args);
        }

        /// <summary>Downloads args.DownloadURL to the temp folder, starts it and raises ApplicationExitEvent.
        /// Throws when the download or the start fails.</summary>
        public static async Task DownloadUpdate(UpdateInfoEventArgs args)
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
            await File.WriteAllBytesAsync(file, await Http.GetByteArrayAsync(args.DownloadURL));
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Verb = RunUpdateAsAdmin ? "runas" : "" });
            ApplicationExitEvent?.Invoke();
        }
    }
}
