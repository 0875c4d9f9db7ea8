/*
 * Game model extended with an integer Id.
 */
namespace Twitch_Switch.Models;

public class RecentGames : BaseGamesModel
{
    public int Id { get; set; }
}
