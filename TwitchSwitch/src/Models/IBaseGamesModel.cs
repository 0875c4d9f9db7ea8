/*
 * Game entry shape: application, box art URL, category, executables, and equality against another
 * entry.
 */
namespace Twitch_Switch.Models;

public interface IBaseGamesModel
{
    string application { get; set; }
    string boxArtUrl { get; set; }
    string category { get; set; }
    Executables executables { get; set; }
    bool Equals(BaseGamesModel other);
}
