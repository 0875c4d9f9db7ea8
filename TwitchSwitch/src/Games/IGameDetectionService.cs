/*
 * Describes game detection: loading the game list, optionally from a given source, scanning for
 * new games, looking up user and base game entries by executable name, and reporting the current
 * process name.
 */
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Stream = System.IO.Stream;
using Twitch_Switch.Models;

namespace Twitch_Switch.Games;

public interface IGameDetectionService
{
    ObservableCollection<FileModel> FileCollection { get; }
    Task<ObservableCollection<BaseGamesModel>> GetGamesCollectionAsync(string source = null);
    void LoadFilePaths();
    void ScanForNewGames();
    UserGames GetUserGames(string exeName);
    BaseGamesModel GetBaseGames(string exeName);
    string GetCurrentProcessName();
}
