namespace Twitch_Switch.TokenGenerator;

/// <summary>
/// Answer of id.twitch.tv/oauth2/validate: the token's scopes and the seconds it has left.
/// </summary>
public record ValidateTokenResponse
{
  [Newtonsoft.Json.JsonProperty("scopes")] public string[] Scopes { get; set; }

  [Newtonsoft.Json.JsonProperty("expires_in")]
  public int Expires_in { get; set; }
}
