/*
 * Supplies the application's folder, database, log and JSON file locations, plus a call that
 * creates the needed directories before they are used.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Timer = System.Timers.Timer;

namespace Twitch_Switch.Files;

public interface IPathProvider
{
    string AppFolder { get; }
    string DatabasePath { get; }
    string LogsFolder { get; }
    string UserGamesJson { get; }
    string NewGamesJson { get; }
    string UserTitleJson { get; }
    string ScanLocationsJson { get; }

    void EnsureDirectoriesExist();
}
