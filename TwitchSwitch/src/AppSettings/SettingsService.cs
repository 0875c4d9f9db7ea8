/*
 * Exposes the application's stored settings through ISettingsService by forwarding every property
 * to the shared Settings.Default instance. Writable properties assign the value and save it in the
 * same setter, while read-only ones just return whatever the shared instance currently holds.
 * Change notifications from that instance are raised again as this service's own PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Twitch_Switch;
using Twitch_Switch.Properties;

namespace Twitch_Switch.AppSettings;

public class SettingsService : ISettingsService
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// This is the shared default instance, so any other code writing to Settings.Default is seen
    /// here too.
    /// </summary>
    private readonly Twitch_Switch.Properties.Settings _s =
        Twitch_Switch.Properties.Settings.Default;

    /// <summary>
    /// Forwards each change with this service as sender and the original event args, so listeners
    /// see the same property names the settings class raises.
    /// </summary>
    public SettingsService()
    {
        // reemitimos cambios en la default instance
        _s.PropertyChanged += (sender, e) => PropertyChanged?.Invoke(this, e);
    }

    // === Propiedades ===
    public string AccessToken
    {
        get => _s.AccessToken;
        set { _s.AccessToken = value; _s.Save(); }
    }
    public string RefreshToken
    {
        get => _s.RefreshToken;
        set { _s.RefreshToken = value; _s.Save(); }
    }
    public string Username
    {
        get => _s.Username;
        set { _s.Username = value; _s.Save(); }
    }
    /// <summary>
    /// These are read-only here; only code writing Settings.Default directly can change them.
    /// </summary>
    public bool ShowLivestream => _s.ShowLivestream;
    public bool UpdateTitle => _s.UpdateTitle;
    public bool Lock => _s.Lock;
    public bool StartMinimizeTray => _s.StartMinimizeTray;
    public bool ShowWelcomeMsgAgain
    {
        get => _s.ShowWelcomeMsgAgain;
        set { _s.ShowWelcomeMsgAgain = value; _s.Save(); }
    }
    public int CommercialRepeat => _s.CommercialRepeat;
    public string MacAddress => _s.MacAddress;

    // === OBS ===
    public string ObsHost { get => _s.ObsHost; set { _s.ObsHost = value; _s.Save(); } }
    public int ObsPort { get => _s.ObsPort; set { _s.ObsPort = value; _s.Save(); } }
    public string ObsPassword { get => _s.ObsPassword; set { _s.ObsPassword = value; _s.Save(); } }
    public bool ObsAutoConnect { get => _s.ObsAutoConnect; set { _s.ObsAutoConnect = value; _s.Save(); } }

    // === Remoto ===
    public string RemotePassword { get => _s.RemotePassword; set { _s.RemotePassword = value; _s.Save(); } }
    public bool RemoteAllowed { get => _s.RemoteAllowed; set { _s.RemoteAllowed = value; _s.Save(); } }
    public string RemoteStreamerName { get => _s.RemoteStreamerName; set { _s.RemoteStreamerName = value; _s.Save(); } }

    public void Save() => _s.Save();
}
