/*
 * Turns third-party emote shortcodes and Twitch badge versions into image URLs and keeps them in
 * two in-memory lookups. LoadAsync first asks the token-validation endpoint for the user id. It
 * then runs one fetcher per source in parallel. Each fetcher swallows and logs its own failures
 * and returns a possibly empty list, which LoadAsync merges into the dictionaries. TryGetEmote and
 * TryGetBadge only read those dictionaries. The ChatJson helpers let every parser probe optional
 * JSON fields without throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Twitch_Switch.Helper;

namespace Twitch_Switch.Chat
{
  /// <summary>
  /// Resolves chat emote names and badge versions to image URLs.
  /// Third-party emotes (7TV, BTTV, FFZ) are keyed by their shortcode; badges are keyed by
  /// set id and version.
  /// </summary>
  public sealed class ChatAssets
  {
    /// <summary>
    /// One client is shared by every instance and request. A 15 s timeout fails only its own
    /// source, which the per-source handler logs; only the caller's cancellation goes through.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Keys are emote shortcodes compared ordinally, so names differing only in case are separate
    /// entries; a later write for the same name replaces the earlier URL.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _emotes =
      new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Keys have the form "setId/version", such as "subscriber/12", built in BadgesAsync; values
    /// hold the image URL and a display title.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string url, string title)> _badges =
      new ConcurrentDictionary<string, (string url, string title)>(StringComparer.Ordinal);
    /// <summary>
    /// Set as soon as the channel requests are queued, so a later call with the same user id skips
    /// them even if those sources returned nothing.
    /// </summary>
    private string _loadedChannelId;
    /// <summary>
    /// Becomes true only when a whole load finishes without an exception, so a cancelled or failed
    /// first load re-requests the global sets next time.
    /// </summary>
    private bool _globalLoaded;

    public bool TryGetEmote(string name, out string url) => _emotes.TryGetValue(name, out url);

    /// <summary>
    /// Builds the same "setId/version" key used at load time; on a miss the out values come from a
    /// default tuple and are both null.
    /// </summary>
    public bool TryGetBadge(string setId, string version, out string url, out string title)
    {
      var found = _badges.TryGetValue(setId + "/" + version, out var badge);
      url = badge.url;
      title = badge.title;
      return found;
    }

    /// <summary>
    /// Resolves the authenticated user via the token, then loads global sets (once) and the
    /// channel's sets (once per channel). Best-effort; emotes/badges simply don't resolve - shown
    /// as plain text - on failure.
    /// </summary>
    public async Task LoadAsync(string accessToken, string clientId, CancellationToken ct)
    {
      // Exceptions from GetUserIdAsync are not caught inside it and land here; cancellation ends
      // the load silently.
      try
      {
        // Null when validation fails; global sets still load, but the channel block below is
        // skipped.
        var userId = await GetUserIdAsync(accessToken, ct).ConfigureAwait(false);

        var emoteTasks = new List<Task<List<(string name, string url)>>>();
        var badgeTasks = new List<Task<List<(string setId, string url, string title)>>>();
        if (!_globalLoaded)
        {
          emoteTasks.Add(SevenTvAsync("https://7tv.io/v3/emote-sets/global", channel: false, ct));
          emoteTasks.Add(BttvAsync("https://api.betterttv.net/3/cached/emotes/global", channel: false, ct));
          emoteTasks.Add(FfzAsync("https://api.frankerfacez.com/v1/set/global", ct));
          badgeTasks.Add(BadgesAsync(ServerAddress.Twitch("https://api.twitch.tv/helix/chat/badges/global"), accessToken, clientId, ct));
        }
        // Example: the first call for user "123" adds four channel tasks; a second call with "123"
        // adds none, and a call with "456" loads that channel on top of the existing entries.
        if (!string.IsNullOrEmpty(userId) && userId != _loadedChannelId)
        {
          emoteTasks.Add(SevenTvAsync("https://7tv.io/v3/users/twitch/" + userId, channel: true, ct));
          emoteTasks.Add(BttvAsync("https://api.betterttv.net/3/cached/users/twitch/" + userId, channel: true, ct));
          emoteTasks.Add(FfzAsync("https://api.frankerfacez.com/v1/room/id/" + userId, ct));
          badgeTasks.Add(BadgesAsync(ServerAddress.Twitch("https://api.twitch.tv/helix/chat/badges?broadcaster_id=" + userId),
            accessToken, clientId, ct));
          _loadedChannelId = userId;
        }

        // Task.WhenAll returns results in the order the tasks were added, so global lists are
        // written first and channel lists overwrite them; among channel sets, FFZ is written last
        // and wins a clash.
        foreach (var list in await Task.WhenAll(emoteTasks).ConfigureAwait(false))
          foreach (var (name, url) in list)
            _emotes[name] = url;             // channel sets override global on name clash
        // The setId in these tuples already holds the full "setId/version" key.
        foreach (var list in await Task.WhenAll(badgeTasks).ConfigureAwait(false))
          foreach (var (setId, url, title) in list)
            _badges[setId] = (url, title);
        _globalLoaded = true;

        Logger.Log($"Chat assets loaded: {_emotes.Count} emotes, {_badges.Count} badges");
      }
      catch (OperationCanceledException) { }
      catch (Exception ex) { Logger.Log("Chat assets load failed: " + ex.Message); }
    }

    /// <summary>
    /// Uses the "OAuth" scheme expected by the validation endpoint; a non-success status yields
    /// null, and network or parse errors propagate to LoadAsync.
    /// </summary>
    private static async Task<string> GetUserIdAsync(string accessToken, CancellationToken ct)
    {
      using var request = new HttpRequestMessage(HttpMethod.Get, ServerAddress.Twitch("https://id.twitch.tv/oauth2/validate"));
      request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("OAuth", accessToken);
      using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
      if (!response.IsSuccessStatusCode) return null;
      using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
      return doc.RootElement.Str("user_id");
    }

    private static async Task<List<(string name, string url)>> SevenTvAsync(string url, bool channel, CancellationToken ct)
    {
      var list = new List<(string, string)>();
      try
      {
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(url, ct).ConfigureAwait(false));
        var root = doc.RootElement;
        // Channel responses wrap the set in "emote_set"; if it is missing or not an object, the
        // result is empty.
        if (channel && !root.Obj("emote_set", out root)) return list;  // channel endpoint nests the set
        if (!root.Arr("emotes", out var emotes)) return list;
        foreach (var emote in emotes.EnumerateArray())
        {
          var name = emote.Str("name");
          if (string.IsNullOrEmpty(name)) continue;
          // When "data" is absent, d is a default element whose lookups return null, so the id
          // falls back to the emote-level "id".
          var data = emote.Obj("data", out var d) ? d : default;
          var id = data.Str("id") ?? emote.Str("id");
          if (string.IsNullOrEmpty(id)) continue;
          // Only a JSON true literal counts as animated; a missing flag means static.
          bool animated = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("animated", out var an)
                          && an.ValueKind == JsonValueKind.True;
          // If "host" is absent, host stays default and SevenTvUrl falls back to building the CDN
          // path from the id.
          data.Obj("host", out var host);
          list.Add((name, SevenTvUrl(host, id, animated)));
        }
      }
      catch (Exception ex) when (!ct.IsCancellationRequested)
      { Logger.Log("7TV emotes fetch failed: " + ex.Message); }
      return list;
    }

    // Prefers the 2x file in the wanted format (GIF when animated, else PNG), then any file
    // in that format, then any PNG, and finally the 2x name without a file list.
    private static string SevenTvUrl(JsonElement host, string id, bool animated)
    {
      var baseUrl = host.Str("url");
      baseUrl = string.IsNullOrEmpty(baseUrl) ? "https://cdn.7tv.app/emote/" + id
              : baseUrl.StartsWith("//") ? "https:" + baseUrl : baseUrl;
      var format = animated ? "GIF" : "PNG";
      var preferred = animated ? "2x.gif" : "2x.png";
      if (host.Arr("files", out var files))
      {
        // Example: animated with files [1x.gif GIF, 2x.gif GIF] picks 2x.gif; animated with
        // [1x.webp WEBP, 1x.png PNG] has no GIF, so it picks 1x.png.
        string exact = null, anyInFormat = null, anyPng = null;
        foreach (var file in files.EnumerateArray())
        {
          var name = file.Str("name");
          if (name == null) continue;
          var fileFormat = file.Str("format");
          var isFormat = string.Equals(fileFormat, format, StringComparison.OrdinalIgnoreCase);
          // The null checks keep the first match in file-list order for each of the three
          // candidates.
          if (isFormat && string.Equals(name, preferred, StringComparison.OrdinalIgnoreCase) && exact == null) exact = name;
          if (isFormat && anyInFormat == null) anyInFormat = name;
          if (string.Equals(fileFormat, "PNG", StringComparison.OrdinalIgnoreCase) && anyPng == null) anyPng = name;
        }
        var chosen = exact ?? anyInFormat ?? anyPng;
        if (chosen != null) return baseUrl + "/" + chosen;
      }
      // Reached when there is no file list or no GIF/PNG entry at all.
      return baseUrl + "/" + preferred;
    }

    /// <summary>
    /// The global response is a bare array, while a channel response is an object with
    /// "channelEmotes" and "sharedEmotes" arrays. Both of those arrays are merged, shared ones
    /// after channel ones.
    /// </summary>
    private static async Task<List<(string name, string url)>> BttvAsync(string url, bool channel, CancellationToken ct)
    {
      var list = new List<(string, string)>();
      try
      {
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(url, ct).ConfigureAwait(false));
        var root = doc.RootElement;
        if (!channel) AddBttv(root, list);                                // global: array
        if (channel && root.Arr("channelEmotes", out var channelEmotes)) AddBttv(channelEmotes, list);
        if (channel && root.Arr("sharedEmotes", out var sharedEmotes)) AddBttv(sharedEmotes, list);
      }
      catch (Exception ex) when (!ct.IsCancellationRequested)
      { Logger.Log("BTTV emotes fetch failed: " + ex.Message); }
      return list;
    }

    private static void AddBttv(JsonElement emotes, List<(string, string)> list)
    {
      // Guards the global case, where the root might not be an array.
      if (emotes.ValueKind != JsonValueKind.Array) return;
      foreach (var emote in emotes.EnumerateArray())
      {
        var id = emote.Str("id");
        var code = emote.Str("code");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(code)) continue;
        // Any image type other than gif is requested as png.
        var ext = string.Equals(emote.Str("imageType"), "gif", StringComparison.OrdinalIgnoreCase) ? "gif" : "png";
        list.Add((code, "https://cdn.betterttv.net/emote/" + id + "/2x." + ext));
      }
    }

    /// <summary>
    /// One parser serves both global and room responses, since both carry a "sets" object keyed by
    /// set id with "emoticons" arrays.
    /// </summary>
    private static async Task<List<(string name, string url)>> FfzAsync(string url, CancellationToken ct)
    {
      var list = new List<(string, string)>();
      try
      {
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(url, ct).ConfigureAwait(false));
        if (!doc.RootElement.Obj("sets", out var sets)) return list;
        foreach (var set in sets.EnumerateObject())
        {
          if (!set.Value.Arr("emoticons", out var emotes)) continue;
          foreach (var emote in emotes.EnumerateArray())
          {
            var name = emote.Str("name");
            if (name == null || !emote.Obj("urls", out var urls)) continue;
            // Falls back to the 1x URL when no "2" entry exists.
            var u = urls.Str("2") ?? urls.Str("1");                      // "2" is the 2x tile
            if (string.IsNullOrEmpty(u)) continue;
            if (u.StartsWith("//")) u = "https:" + u;
            list.Add((name, u));
          }
        }
      }
      catch (Exception ex) when (!ct.IsCancellationRequested)
      { Logger.Log("FFZ emotes fetch failed: " + ex.Message); }
      return list;
    }

    /// <summary>
    /// Helix calls need both the Bearer token and the Client-Id header. A non-success status is
    /// logged and returns an empty list instead of throwing.
    /// </summary>
    private static async Task<List<(string setId, string url, string title)>> BadgesAsync(string url,
      string accessToken, string clientId, CancellationToken ct)
    {
      var list = new List<(string, string, string)>();
      try
      {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("Client-Id", clientId);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
          Logger.Log($"Twitch badges fetch failed: {response.StatusCode}");
          return list;
        }
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (!doc.RootElement.Arr("data", out var sets)) return list;
        foreach (var set in sets.EnumerateArray())
        {
          var setId = set.Str("set_id");
          if (string.IsNullOrEmpty(setId) || !set.Arr("versions", out var versions)) continue;
          foreach (var version in versions.EnumerateArray())
          {
            var id = version.Str("id");
            // Prefers the 2x image and falls back to 1x; versions with neither are dropped.
            var img = version.Str("image_url_2x") ?? version.Str("image_url_1x");
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(img))
              list.Add((setId + "/" + id, img, version.Str("title") ?? setId));
          }
        }
      }
      catch (Exception ex) when (!ct.IsCancellationRequested)
      { Logger.Log("Twitch badges fetch failed: " + ex.Message); }
      return list;
    }
  }

  /// <summary>
  /// Lookups that return null or false rather than throw when the element is not an object, the key
  /// is missing or the value has the wrong kind. This includes a default element, which lets
  /// parsers chain through absent fields.
  /// </summary>
  internal static class ChatJson
  {
    /// <summary>
    /// Non-string values such as numbers also give null.
    /// </summary>
    public static string Str(this JsonElement obj, string key) =>
      obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static bool Obj(this JsonElement obj, string key, out JsonElement value) =>
      Get(obj, key, JsonValueKind.Object, out value);

    public static bool Arr(this JsonElement obj, string key, out JsonElement value) =>
      Get(obj, key, JsonValueKind.Array, out value);

    private static bool Get(JsonElement obj, string key, JsonValueKind kind, out JsonElement value)
    {
      if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out value) && value.ValueKind == kind)
        return true;
      // Resets value on failure so callers never receive a partially matched element.
      value = default;
      return false;
    }
  }
}
