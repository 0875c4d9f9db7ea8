namespace Twitch_Switch.Models;

/// <summary>
/// A promoted game from the promotion server.
/// </summary>
public class PromotionModel
{
    public int ID { get; set; }
    public string Name { get; set; }
    public string Url { get; set; }
    public string Image { get; set; }
    /// <summary>
    /// Comma-separated culture names such as "de-DE,en-US", or "all".
    /// </summary>
    public string Location { get; set; }
    public int? Clicks { get; set; }
}
