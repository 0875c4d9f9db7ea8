using System.ComponentModel;

namespace Twitch_Switch.AppSettings;

/// <summary>
/// Servicio de ajustes persistentes (wrapper sobre <c>Settings.Default</c>).
/// Cada propiedad con setter persiste inmediatamente; no hay buffering.
/// </summary>
public interface ISettingsService : INotifyPropertyChanged
{
    // --- Cuenta Twitch ---
    string AccessToken { get; set; }
    /// <summary>
    /// Token setters each save immediately, so updating both tokens writes to disk twice.
    /// </summary>
    string RefreshToken { get; set; }
    string Username { get; set; }

    // --- Overlay & automatizacion ---
    bool ShowLivestream { get; }
    bool UpdateTitle { get; }
    bool Lock { get; }
    bool StartMinimizeTray { get; }
    bool ShowWelcomeMsgAgain { get; set; }
    int CommercialRepeat { get; }
    string MacAddress { get; }

    // --- OBS ---
    string ObsHost { get; set; }
    int ObsPort { get; set; }
    string ObsPassword { get; set; }
    bool ObsAutoConnect { get; set; }

    // --- Control remoto ---
    string RemotePassword { get; set; }
    bool RemoteAllowed { get; set; }
    string RemoteStreamerName { get; set; }

    /// <summary>Fuerza un flush al disco.</summary>
    void Save();
}
