namespace Twitch_Switch.Models;

/// <summary>
/// A game of the user's library, saved in UserGames.json. Lower-case names match the JSON keys,
/// like the base; each setter raises change notification.
/// </summary>
public class UserGames : BaseGamesModel
{
    private bool _promo;
    private int _popularity;
    private string? _titleName;
    private bool _disable;
    private bool _active;

    /// <summary>
    /// Marks the one promotion entry Promotion keeps in the list; it opens PromoPage, not EditPage.
    /// </summary>
    public bool promo
    { get { return _promo; } set { _promo = value; Notify(nameof(promo)); } }
    /// <summary>
    /// How often the game was switched to while live.
    /// </summary>
    public int popularity
    { get { return _popularity; } set { _popularity = value; Notify(nameof(popularity)); } }
    /// <summary>
    /// Title sent with the category when Settings.UpdateTitle is on; null when cleared.
    /// </summary>
    public string? titleName
    { get { return _titleName; } set { _titleName = value; Notify(nameof(titleName)); } }
    /// <summary>
    /// A disabled game never changes the channel.
    /// </summary>
    public bool disable
    { get { return _disable; } set { _disable = value; Notify(nameof(disable)); } }
    /// <summary>
    /// The game the channel was last switched to.
    /// </summary>
    public bool active
    { get { return _active; } set { _active = value; Notify(nameof(active)); } }
}
