using Twitch_Switch.Properties;

namespace Twitch_Switch.AppSettings;

/// <summary>
/// Keeps the OBS and remote-control passwords in the program's settings; each setter of
/// Settings.Default saves the settings file when the value changes.
/// </summary>
public class PasswordVault : IPasswordVault
{
    private static Settings S => Settings.Default;

    public string ObsPassword => S.ObsPassword ?? string.Empty;
    public string RemotePassword => S.RemotePassword ?? string.Empty;

    public void SetObsPassword(string value) => S.ObsPassword = value ?? string.Empty;
    public void SetRemotePassword(string value) => S.RemotePassword = value ?? string.Empty;

    public void ClearObsPassword() => S.ObsPassword = string.Empty;
    public void ClearRemotePassword() => S.RemotePassword = string.Empty;
}
