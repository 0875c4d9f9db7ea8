/*
 * Builds the application's folder and JSON file paths under the current user's local application
 * data folder. It also creates those folders on request, which callers need before writing files
 * there.
 */
using System.IO;

namespace Twitch_Switch.Files;

public class PathProvider : IPathProvider
{
    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// AppFolder and DatabasePath are computed once per instance. The Logs path and every JSON path
    /// are rebuilt from them on each get.
    /// </summary>
    public string AppFolder { get; } = Path.Combine(LocalAppData, "Twitch_Switch");

    public string DatabasePath { get; } = Path.Combine(LocalAppData, "Twitch_Switch", "Database");

    public string LogsFolder
    {
        get { return Path.Combine(AppFolder, "Logs"); }
    }

    public string UserGamesJson
    {
        get { return Path.Combine(DatabasePath, "UserGames.json"); }
    }

    public string NewGamesJson
    {
        get { return Path.Combine(DatabasePath, "NewGames.json"); }
    }

    public string UserTitleJson
    {
        get { return Path.Combine(DatabasePath, "UserTitle.json"); }
    }

    public string ScanLocationsJson
    {
        get { return Path.Combine(DatabasePath, "ScanLocations.json"); }
    }


    /// <summary>
    /// Directory.CreateDirectory also creates any missing parent folders, so creating LogsFolder
    /// would succeed even without the AppFolder step before it.
    /// </summary>
    public void EnsureDirectoriesExist()
    {
        if (!Directory.Exists(AppFolder))
            Directory.CreateDirectory(AppFolder);

        if (!Directory.Exists(DatabasePath))
            Directory.CreateDirectory(DatabasePath);

        if (!Directory.Exists(LogsFolder))
            Directory.CreateDirectory(LogsFolder);
    }
}
