/*
 * Holds the game list loaded from JSON and the searchable list of user games.
 */
using System.Collections.ObjectModel;
using Twitch_Switch.Models;

namespace Twitch_Switch.Interfaces;

internal interface IGamesCollections
{
    ObservableCollection<BaseGamesModel> JsonGames { get; set; }
    ObservableCollection<UserGames> SearchGames { get; set; }
}
