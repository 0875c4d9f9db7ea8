// A replacement of TwitchLib written for Twitch Switch (TwitchLib is not served by the package registry
// here). It holds only the members Twitch Switch uses, written from its callers and the public Twitch
// documents: Helix REST over HTTPS, chat over IRC on a websocket, PubSub LISTEN. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TwitchLib.Api.Core;
using TwitchLib.Api.Core.Enums;
using TwitchLib.Api.Core.Exceptions;
using TwitchLib.Api.Interfaces;
using TwitchLib.Communication;

namespace TwitchLib.Api
{
    public class TwitchAPI : ITwitchAPI
    {
        public ApiSettings Settings { get; } = new();
        public Helix.Helix Helix { get; }

        public TwitchAPI()
        {
            Helix = new Helix.Helix(new ApiBase(Settings));
        }
    }
}

namespace TwitchLib.Api.Interfaces
{
    public interface ITwitchAPI
    {
        ApiSettings Settings { get; }
        Helix.Helix Helix { get; }
    }
}

namespace TwitchLib.Api.Core
{
    public class ApiSettings
    {
        public string ClientId { get; set; }
        public string AccessToken { get; set; }
        public List<AuthScopes> Scopes { get; set; } = new();
    }

    /// <summary>
    /// Sends one Helix request with the Client-Id and Bearer headers of the settings and reads the
    /// snake_case JSON answer. A status that is not a success is thrown as the matching exception.
    /// </summary>
    internal class ApiBase
    {
        private static readonly HttpClient Http = new();
        private static readonly JsonSerializerSettings Json = new()
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore
        };
        private readonly ApiSettings _settings;

        internal ApiBase(ApiSettings settings)
        {
            _settings = settings;
        }

        internal Task<T> GetAsync<T>(string path, params (string Key, object Value)[] query)
            => SendAsync<T>(HttpMethod.Get, path, null, null, query);

        /// <summary>Sends the request and returns the first entry of the answer's "data" array.</summary>
        internal async Task<T> FirstAsync<T>(HttpMethod method, string path, object body, params (string Key, object Value)[] query)
            => ((await SendAsync<Data<T>>(method, path, body, null, query))?.Items ?? Array.Empty<T>()).FirstOrDefault();

        /// <summary>
        /// Query values that are null are left out; a list adds its key once for each item
        /// (login=a&amp;login=b).
        /// </summary>
        internal async Task<T> SendAsync<T>(HttpMethod method, string path, object body, string accessToken, params (string Key, object Value)[] query)
        {
            var pairs = query.SelectMany(p => p.Value is IEnumerable list and not string
                ? list.Cast<object>().Select(v => (p.Key, Value: v))
                : new[] { p }).Where(p => p.Value != null);
            var url = TwitchAddress.For("https://api.twitch.tv/helix", "helix") + "/" + path;
            if (pairs.Any())
                url += "?" + string.Join("&", pairs.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value.ToString())));

            using var request = new HttpRequestMessage(method, url);
            request.Headers.Add("Client-Id", _settings.ClientId);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? _settings.AccessToken);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var status = (int)response.StatusCode;
            if (status == 400 && text.Contains("parameter", StringComparison.OrdinalIgnoreCase))
                throw new BadParameterException(text);
            if (status == 400)
                throw new BadRequestException(text);
            if (status == 401 && text.Contains("scope", StringComparison.OrdinalIgnoreCase))
                throw new BadScopeException(text);
            if (status == 401)
                throw new BadTokenException(text);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new TooManyRequestsException(text);
            if (status >= 500)
                throw new InternalServerErrorException(text);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(text, Json);
        }

        private class Data<T>
        {
            [JsonProperty("data")]
            public T[] Items { get; set; }
        }
    }
}

namespace TwitchLib.Api.Core.Common
{
    public static class Helpers
    {
        /// <summary>The Twitch scope string of a scope, e.g. "channel:manage:broadcast"; "" for None.</summary>
        public static string AuthScopesToString(AuthScopes scope)
            => scope == AuthScopes.None ? string.Empty : scope.ToString().ToLowerInvariant().Replace('_', ':');
    }
}

namespace TwitchLib.Api.Core.Enums
{
    /// <summary>The scopes Twitch Switch asks for; a name is the scope string with '_' for ':'.</summary>
    public enum AuthScopes
    {
        None,
        Channel_Manage_Broadcast,
        Channel_Edit_Commercial,
        Channel_Read_Subscriptions,
        User_Read_Follows,
        Chat_Edit,
        Chat_Read,
        Channel_Manage_Raids,
        Moderator_Read_Followers,
        Clips_Edit
    }

    public enum EventSubTransportMethod
    {
        Websocket
    }
}

namespace TwitchLib.Api.Core.Exceptions
{
    /// <summary>400 from Helix.</summary>
    public class BadRequestException : Exception
    {
        public BadRequestException(string message) : base(message) { }
    }

    /// <summary>400 from Helix whose answer names a parameter.</summary>
    public class BadParameterException : Exception
    {
        public BadParameterException(string message) : base(message) { }
    }

    /// <summary>401 from Helix.</summary>
    public class BadTokenException : Exception
    {
        public BadTokenException(string message) : base(message) { }
    }

    /// <summary>401 from Helix whose answer says a scope is missing.</summary>
    public class BadScopeException : Exception
    {
        public BadScopeException(string message) : base(message) { }
    }

    /// <summary>429 from Helix.</summary>
    public class TooManyRequestsException : Exception
    {
        public TooManyRequestsException(string message) : base(message) { }
    }

    /// <summary>5xx from Helix.</summary>
    public class InternalServerErrorException : Exception
    {
        public InternalServerErrorException(string message) : base(message) { }
    }
}

namespace TwitchLib.Communication
{
    /// <summary>
    /// The environment variable TWITCHLIB_BASE_URL (e.g. http://127.0.0.1:5000) replaces every Twitch
    /// address: Helix becomes {it}/helix, chat ws://…/irc and PubSub ws://…/pubsub (wss for https).
    /// </summary>
    internal static class TwitchAddress
    {
        internal static string For(string twitchAddress, string path)
        {
            var local = Environment.GetEnvironmentVariable("TWITCHLIB_BASE_URL");
            if (string.IsNullOrWhiteSpace(local))
                return twitchAddress;
            local = local.TrimEnd('/') + "/" + path;
            return twitchAddress.StartsWith("wss") ? "ws" + local.Substring(4) : local;
        }
    }
}
