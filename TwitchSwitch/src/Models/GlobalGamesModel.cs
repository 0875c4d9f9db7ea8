/*
 * Game entry holding the application name, box art URL, category and executables.
 */
namespace Twitch_Switch.Models;

public class GlobalGamesModel : IBaseGamesModel
{
    public string application { get; set; }
    public string boxArtUrl { get; set; }
    public string category { get; set; }
    public Executables executables { get; set; }

    /// <summary>
    /// Only application is compared, and a null other never matches.
    /// </summary>
    public bool Equals(BaseGamesModel other) => other is not null && application == other.application;
}
