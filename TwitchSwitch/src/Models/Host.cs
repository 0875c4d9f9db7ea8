namespace Twitch_Switch.Models;

/// <summary>
/// Game model with a channel and URL, shown as its channel.
/// </summary>
public class Host : BaseGamesModel
{
    public string channel { get; set; }
    public override string ToString()
    {
        return channel;
    }
    
    public string Url { get; set; }
}
