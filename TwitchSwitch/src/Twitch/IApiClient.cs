using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Twitch_Switch_Admin.Model;

namespace Twitch_Switch.Twitch;

/// <summary>
/// Auto is zero, so an unset mode means automatic token selection.
/// </summary>
public enum JwtAuthMode
{
    /// <summary>Selección automática del token.</summary>
    Auto,
    /// <summary>Usa el JWT del backend explícitamente.</summary>
    AppToken,
    /// <summary>Usa el Access Token de Twitch.</summary>
    TwitchToken
}

public interface IApiClient
{
    string ApiBase { get; }
    Task<System.Collections.ObjectModel.ObservableCollection<User>> GetLiveStreamUsersAsync(string endpoint);
    Task<int> GetUserOnlineAsync(string endpoint);
    Task<TResp> AddUserAsync<TResp>(User user, string endpoint);
    Task<T> GetGoLiveNotificationAsync<T>(string url);
    Task<T> PostJsonAsync<T>(string endpoint);
    /// <summary>POST sin JSON-parse de respuesta; deja al caller manejar 204/errores.</summary>
    Task<HttpResponseMessage> PostJsonRawAsync(string endpoint, object body);
    /// <summary>
    /// The overload without a mode leaves the choice of token to the client.
    /// </summary>
    Task<HttpResponseMessage> PostJsonRawAsync(string endpoint, object body, JwtAuthMode mode);
    Task<T> GetLastClickCountAsync<T>(int id, string endpoint);
    /// <summary>
    /// clicks is nullable, so a count can be sent without a click total.
    /// </summary>
    Task CountUpAsync(int id, int? clicks, string endpoint);

    /// <summary>Inyecta el Access Token de Twitch para uso en modo TwitchToken.</summary>
    void SetTwitchAccessToken(string twitchAccessToken);
    /// <summary>Limpia el Access Token de Twitch almacenado.</summary>
    void ClearTwitchAccessToken();
}
