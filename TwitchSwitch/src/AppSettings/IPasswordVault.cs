/*
 * Contract for holding the OBS and remote-control passwords, each readable, settable and clearable
 * on its own.
 */
namespace Twitch_Switch.AppSettings;

public interface IPasswordVault
{
    string ObsPassword { get; }
    string RemotePassword { get; }
    void SetObsPassword(string value);
    void SetRemotePassword(string value);
    void ClearObsPassword();
    void ClearRemotePassword();
}
