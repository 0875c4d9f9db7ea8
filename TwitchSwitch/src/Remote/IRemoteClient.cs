using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Games;

namespace Twitch_Switch.Remote;

/// <summary>
/// Cliente SignalR para el control remoto. Recibe comandos y los despacha por el
/// evento <see cref="CommandReceived"/>.
/// </summary>
public interface IRemoteClient
{
    /// <summary>
    /// State and IsConnected both describe the same SignalR hub connection.
    /// </summary>
    HubConnectionState State { get; }
    bool IsConnected { get; }
    event Action<bool> ConnectionStateChanged;
    /// <summary>
    /// The payload is a Newtonsoft JObject, not a System.Text.Json type, so handlers must read it
    /// with Newtonsoft.
    /// </summary>
    event Action<string, JObject> CommandReceived;
    event Action<string> ErrorOccurred;
    /// <summary>
    /// LastRegistrationError keeps the failure text for code that reads it after the event has
    /// fired.
    /// </summary>
    event Action<string> RegistrationFailed;
    string LastRegistrationError { get; }

    Task StartAsync();
    Task StopAsync();
    Task RestartAsync();

    /// <summary>
    /// Registra el desktop y empuja el acceso al control remoto.
    /// </summary>
    Task RegisterAndPushAsync();

    /// <summary>
    /// Envía el estado del acceso remoto al backend.
    /// </summary>
    Task PushRemoteAccessAsync();

    /// <summary>
    /// Revoca las conexiones de mandos de este usuario.
    /// </summary>
    Task KickControllersAsync();

    /// <summary>
    /// Empuja el estado actual (snapshot) al control remoto.
    /// </summary>
    Task PushSnapshotAsync();

    Task ReportActiveSceneAsync(string scene);
    Task ReportSourcesAsync(string scene);
    Task ReportAudioInputsAsync();
    Task ReportChannelInfoAsync();
    Task ReportChannelInfoAsync(string title, string category);
}
