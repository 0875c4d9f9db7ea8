/*
 * Keeps the application's settings in one JSON file under the user's local application data folder
 * and exposes each value as a bindable property. The single instance, created on first access to
 * Default, loads the file once. A missing, empty or unreadable file leaves the Data defaults in
 * place. Every setter that changes a value raises PropertyChanged and rewrites the whole file
 * through Save, which writes a temporary file and swaps it in while keeping a backup. The
 * remote-access setters also hold RemoteAllowed at false unless both the password and the streamer
 * name meet their minimum lengths.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Twitch_Switch.Properties
{
    internal sealed class Settings : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when several threads
        /// ask for it at the same time, so the file is read a single time.
        /// </summary>
        private static readonly Lazy<Settings> _instance = new(() => new Settings());
        public static Settings Default => _instance.Value;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Folder and file are fixed per user: LocalApplicationData\Twitch_Switch\settings.json.
        /// </summary>
        private static readonly string _dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Twitch_Switch");
        private static readonly string _path = Path.Combine(_dir, "settings.json");

        /// <summary>
        /// One lock per instance. Since there is only the singleton, it serializes all saves in the
        /// process.
        /// </summary>
        private readonly object _saveLock = new();
        /// <summary>
        /// Holds every setting value. Loading replaces the whole object with the deserialized one.
        /// </summary>
        private Data _data = new();
        /// <summary>
        /// True only while the constructor reads the file, which turns Save into a no-op during
        /// that time.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Lowest allowed chat background opacity. Both the getter and the setter of
        /// ChatBackgroundOpacity clamp to it.
        /// </summary>
        public const double ChatBackgroundOpacityMin = 0.3;

        // Mindestlängen fuer Remote-Zugriff.
        public const int RemotePasswordMinLength = 6;
        public const int RemoteStreamerNameMinLength = 3;

        // JSON-Modell (PascalCase-Felder = gleiche Namen wie die Settings-Properties)
        private sealed class Data
        {
            /// <summary>
            /// Field initializers act as defaults. Newtonsoft creates Data with these values and
            /// then overwrites only the fields present in the JSON, so keys missing from an older
            /// file keep the values here.
            /// </summary>
            public string AccessToken = "";
            public bool UpdateTitle, Lock, RunAtStartup, MinimizeToTray;
            public string StatusUpdateInterval = "";
            public bool ShowInTaskbar = true;
            public string MacAddress = "0", IpAddress = "";
            public bool ShowAddIP, SendMessage, ShowWelcomeMsgAgain = true;
            public string Username = "anonymous", RefreshToken = "";
            public bool RunCommercial;
            public int CommercialDurat, CommercialRepeat;
            public bool HideFollower, HideSubcriber, HideViewer, HideSubPoints, HideViews, ShowLivestream;
            public bool ShowRateThisApp;
            public int TimeUntilRating;
            public bool StartMinimizeTray;
            public string ObsHost = "localhost";
            public int ObsPort = 4455;
            public string ObsPassword = "";
            public bool ObsAutoConnect;
            public bool ChatOverlayEnabled;
            public bool ChatOverlayLocked;
            public bool ChatTwitchEnabled = true;
            public string ChatYoutubeChannel = "";
            public string ChatKickChannel = "";
            public string ChatKickChatroomSlug = "";
            public long ChatKickChatroomId;
            public double ChatOverlayLeft = 50, ChatOverlayTop = 200, ChatOverlayWidth = 400, ChatOverlayHeight = 500;
            public int ChatFontSize = 16;
            /// <summary>
            /// Starts at the minimum, so a fresh install uses the most transparent background
            /// allowed.
            /// </summary>
            public double ChatBackgroundOpacity = ChatBackgroundOpacityMin;
            public int ChatMaxMessages = 50;
            public bool ChatTimestamp;
            public bool ChatShowPlatform = true;
            public string RemoteStreamerName = "";
            public string RemotePassword = "";
            public bool RemoteAllowed;
            public bool AllowChannelEdit = true, AllowRaid = true, AllowReplay = true, AllowStreamControl = true, AllowRecordControl = true;
            public bool RemoteControlHint;
        }

        /// <summary>
        /// Deserializes straight into _data instead of going through the property setters, so
        /// loading raises no PropertyChanged events and triggers no save.
        /// </summary>
        private Settings()
        {
            try
            {
                _loading = true;
                if (File.Exists(_path))
                {
                    var json = File.ReadAllText(_path);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        // A JSON body of null deserializes to null and is ignored, which keeps the
                        // defaults.
                        var d = JsonConvert.DeserializeObject<Data>(json);
                        if (d != null) _data = d;
                    }
                }
            }
            catch (Exception) { }
            finally { _loading = false; }
        }

        /// <summary>
        /// Writes the full _data as indented JSON. Any I/O or serialization exception is caught,
        /// which leaves the earlier file as it was.
        /// </summary>
        public void Save()
        {
            if (_loading) return;
            // A lock prevents two threads from truncating/overwriting the file concurrently.
            lock (_saveLock)
            {
                try
                {
                    // Creates the folder on the first save. The call does nothing if the folder
                    // already exists.
                    Directory.CreateDirectory(_dir);
                    var json = JsonConvert.SerializeObject(_data, Formatting.Indented);
                    // The full content goes to a sibling .tmp file first, so a write that fails
                    // partway leaves settings.json itself untouched.
                    var tmp = _path + ".tmp";
                    File.WriteAllText(tmp, json);

                    // Keep the last known good settings.json as a backup so a bad write
                    // (crash mid-save, disk full) doesn't permanently lose the only copy.
                    if (File.Exists(_path))
                        File.Replace(tmp, _path, _path + ".bak");
                    else
                        File.Move(tmp, _path);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Common setter. It does nothing when Equals reports the same value (strings compare by
        /// content). Otherwise it stores the value, raises PropertyChanged under the calling
        /// property's name via CallerMemberName, and saves. Every change therefore rewrites the
        /// whole file: setting ChatOverlayLeft and then ChatOverlayTop writes it twice.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); Save();
        }

        // --- Properties → an die bestehenden Namen gebunden ---
        public string AccessToken { get => _data.AccessToken; set => Set(ref _data.AccessToken, value); }
        public bool UpdateTitle { get => _data.UpdateTitle; set => Set(ref _data.UpdateTitle, value); }
        public bool Lock { get => _data.Lock; set => Set(ref _data.Lock, value); }
        public bool RunAtStartup { get => _data.RunAtStartup; set => Set(ref _data.RunAtStartup, value); }
        public bool MinimizeToTray { get => _data.MinimizeToTray; set => Set(ref _data.MinimizeToTray, value); }
        public string StatusUpdateInterval { get => _data.StatusUpdateInterval; set => Set(ref _data.StatusUpdateInterval, value); }
        public bool ShowInTaskbar { get => _data.ShowInTaskbar; set => Set(ref _data.ShowInTaskbar, value); }
        public string MacAddress { get => _data.MacAddress; set => Set(ref _data.MacAddress, value); }
        public string IpAddress { get => _data.IpAddress; set => Set(ref _data.IpAddress, value); }
        public bool ShowAddIP { get => _data.ShowAddIP; set => Set(ref _data.ShowAddIP, value); }
        public bool SendMessage { get => _data.SendMessage; set => Set(ref _data.SendMessage, value); }
        public bool ShowWelcomeMsgAgain { get => _data.ShowWelcomeMsgAgain; set => Set(ref _data.ShowWelcomeMsgAgain, value); }
        public bool RunCommercial { get => _data.RunCommercial; set => Set(ref _data.RunCommercial, value); }
        public int CommercialDurat { get => _data.CommercialDurat; set => Set(ref _data.CommercialDurat, value); }
        public int CommercialRepeat { get => _data.CommercialRepeat; set => Set(ref _data.CommercialRepeat, value); }
        public string Username { get => _data.Username; set => Set(ref _data.Username, value); }
        public string RefreshToken { get => _data.RefreshToken; set => Set(ref _data.RefreshToken, value); }
        public bool HideFollower { get => _data.HideFollower; set => Set(ref _data.HideFollower, value); }
        public bool HideSubcriber { get => _data.HideSubcriber; set => Set(ref _data.HideSubcriber, value); }
        public bool HideViewer { get => _data.HideViewer; set => Set(ref _data.HideViewer, value); }
        public bool HideSubPoints { get => _data.HideSubPoints; set => Set(ref _data.HideSubPoints, value); }
        public bool HideViews { get => _data.HideViews; set => Set(ref _data.HideViews, value); }
        public bool ShowLivestream { get => _data.ShowLivestream; set => Set(ref _data.ShowLivestream, value); }
        public bool ShowRateThisApp { get => _data.ShowRateThisApp; set => Set(ref _data.ShowRateThisApp, value); }
        public int TimeUntilRating { get => _data.TimeUntilRating; set => Set(ref _data.TimeUntilRating, value); }
        public bool StartMinimizeTray { get => _data.StartMinimizeTray; set => Set(ref _data.StartMinimizeTray, value); }
        public string ObsHost { get => _data.ObsHost; set => Set(ref _data.ObsHost, value); }
        public int ObsPort { get => _data.ObsPort; set => Set(ref _data.ObsPort, value); }
        public string ObsPassword { get => _data.ObsPassword; set => Set(ref _data.ObsPassword, value); }
        public bool ObsAutoConnect { get => _data.ObsAutoConnect; set => Set(ref _data.ObsAutoConnect, value); }
        public bool ChatOverlayEnabled { get => _data.ChatOverlayEnabled; set => Set(ref _data.ChatOverlayEnabled, value); }
        public bool ChatOverlayLocked { get => _data.ChatOverlayLocked; set => Set(ref _data.ChatOverlayLocked, value); }
        public bool ChatTwitchEnabled { get => _data.ChatTwitchEnabled; set => Set(ref _data.ChatTwitchEnabled, value); }
        public string ChatYoutubeChannel { get => _data.ChatYoutubeChannel; set => Set(ref _data.ChatYoutubeChannel, value); }
        public string ChatKickChannel { get => _data.ChatKickChannel; set => Set(ref _data.ChatKickChannel, value); }
        public string ChatKickChatroomSlug { get => _data.ChatKickChatroomSlug; set => Set(ref _data.ChatKickChatroomSlug, value); }
        public long ChatKickChatroomId { get => _data.ChatKickChatroomId; set => Set(ref _data.ChatKickChatroomId, value); }
        public double ChatOverlayLeft { get => _data.ChatOverlayLeft; set => Set(ref _data.ChatOverlayLeft, value); }
        public double ChatOverlayTop { get => _data.ChatOverlayTop; set => Set(ref _data.ChatOverlayTop, value); }
        public double ChatOverlayWidth { get => _data.ChatOverlayWidth; set => Set(ref _data.ChatOverlayWidth, value); }
        public double ChatOverlayHeight { get => _data.ChatOverlayHeight; set => Set(ref _data.ChatOverlayHeight, value); }
        public int ChatFontSize { get => _data.ChatFontSize; set => Set(ref _data.ChatFontSize, value); }
        /// <summary>
        /// Clamped on both sides: setting 0.1 stores 0.3, and a file value below 0.3 still reads as
        /// 0.3.
        /// </summary>
        public double ChatBackgroundOpacity { get => Math.Max(ChatBackgroundOpacityMin, _data.ChatBackgroundOpacity); set => Set(ref _data.ChatBackgroundOpacity, Math.Max(ChatBackgroundOpacityMin, value)); }
        public int ChatMaxMessages { get => _data.ChatMaxMessages; set => Set(ref _data.ChatMaxMessages, value); }
        public bool ChatTimestamp { get => _data.ChatTimestamp; set => Set(ref _data.ChatTimestamp, value); }
        public bool ChatShowPlatform { get => _data.ChatShowPlatform; set => Set(ref _data.ChatShowPlatform, value); }
        /// <summary>
        /// Has its own setter because a name change also changes HasRemoteStreamerName and
        /// CanAllowRemote. Those have no setters, so their notifications are raised here.
        /// </summary>
        public string RemoteStreamerName
        {
            get => _data.RemoteStreamerName;
            set
            {
                if (Equals(_data.RemoteStreamerName, value)) return;
                _data.RemoteStreamerName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteStreamerName)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRemoteStreamerName)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanAllowRemote)));
                // Leeren des Namens zieht den Remote-Schalter automatisch zurueck.
                if (!IsValidRemoteStreamerName(value) && _data.RemoteAllowed)
                {
                    // Writes the field directly instead of using the RemoteAllowed setter, so the
                    // file is saved only once below, after both changes.
                    _data.RemoteAllowed = false;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteAllowed)));
                }
                // Saves after any name change, whether or not RemoteAllowed was touched.
                Save();
            }
        }
        /// <summary>
        /// Follows the RemoteStreamerName pattern, but validity uses the raw length, so spaces
        /// count. " 12345" has six characters and passes, while a name is trimmed before it is
        /// measured.
        /// </summary>
        public string RemotePassword
        {
            get => _data.RemotePassword;
            set
            {
                if (Equals(_data.RemotePassword, value)) return;
                _data.RemotePassword = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemotePassword)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasRemotePassword)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanAllowRemote)));
                // Leeren des Passworts zieht den Remote-Schalter automatisch zurueck.
                if (!IsValidRemotePassword(value) && _data.RemoteAllowed)
                {
                    // Like the name setter, it clears the field directly so the single Save below
                    // covers both changes.
                    _data.RemoteAllowed = false;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteAllowed)));
                }
                Save();
            }
        }
        /// <summary>
        /// Turning it on while CanAllowRemoteNow is false stores false instead. Turning it off
        /// always goes through.
        /// </summary>
        public bool RemoteAllowed
        {
            get => _data.RemoteAllowed;
            set
            {
                // Remote darf nur aktiv sein, wenn Passwort UND Streamer-Name gesetzt sind.
                if (value && !CanAllowRemoteNow())
                {
                    value = false;
                    // Raised before Set because Set returns early when the stored value is already
                    // false. Without this event, a bound toggle the user switched on would not
                    // re-read the property and would keep showing on.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteAllowed)));
                }
                Set(ref _data.RemoteAllowed, value);
            }
        }
        public bool AllowChannelEdit { get => _data.AllowChannelEdit; set => Set(ref _data.AllowChannelEdit, value); }
        public bool AllowRaid { get => _data.AllowRaid; set => Set(ref _data.AllowRaid, value); }
        public bool AllowReplay { get => _data.AllowReplay; set => Set(ref _data.AllowReplay, value); }
        public bool AllowStreamControl { get => _data.AllowStreamControl; set => Set(ref _data.AllowStreamControl, value); }
        public bool AllowRecordControl { get => _data.AllowRecordControl; set => Set(ref _data.AllowRecordControl, value); }
        public bool RemoteControlHint { get => _data.RemoteControlHint; set => Set(ref _data.RemoteControlHint, value); }

        // Read-only helpers for binding/validation in the App
        public bool HasRemotePassword => IsValidRemotePassword(_data.RemotePassword);
        /// <summary>
        /// Derived from the stored name on each read, which is why the name setter raises its
        /// change notification.
        /// </summary>
        public bool HasRemoteStreamerName => IsValidRemoteStreamerName(_data.RemoteStreamerName);

        /// <summary>Remote darf nur aktiv werden, wenn Passwort UND Streamer-Name gesetzt sind.</summary>
        public bool CanAllowRemote => CanAllowRemoteNow();

        /// <summary>
        /// Reads the stored fields. Setters call it after writing their own field, so it reflects
        /// the new value.
        /// </summary>
        private bool CanAllowRemoteNow() =>
            IsValidRemotePassword(_data.RemotePassword) && IsValidRemoteStreamerName(_data.RemoteStreamerName);

        /// <summary>
        /// Whitespace-only input fails. Otherwise at least six characters are needed: "12345" fails
        /// and "123456" passes.
        /// </summary>
        private static bool IsValidRemotePassword(string? pw) =>
            !string.IsNullOrWhiteSpace(pw) && pw.Length >= RemotePasswordMinLength;

        /// <summary>
        /// Counts length after trimming and needs at least three characters. " ab " trims to "ab"
        /// and fails, while "abc" passes.
        /// </summary>
        private static bool IsValidRemoteStreamerName(string? name) =>
            !string.IsNullOrWhiteSpace(name) && name.Trim().Length >= RemoteStreamerNameMinLength;
    }
}
