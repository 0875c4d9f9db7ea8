/*
 * Finds the games the app can react to. It scans user-configured folders for executables into
 * FileCollection and downloads the shared GamesCollection catalogue. It also maps an exe name to
 * the user's saved game or to a catalogue entry. GetUserGames and GetBaseGames read static
 * collections on the view models, so those collections must be filled before lookups can match.
 * GetCurrentProcessName supplies the exe name of the foreground window's process.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Twitch_Switch.ViewModels;
using Twitch_Switch.Helper;
using Twitch_Switch.Files;
using Twitch_Switch.Logging;
using Twitch_Switch.Models;

namespace Twitch_Switch.Games
{
    /// <summary>
    /// Scanning for running games and everything relating to the GamesCollection used for
    /// detection.
    /// </summary>
    public class GameDetectionService : IGameDetectionService
    {
        /// <summary>
        /// Passed through ServerAddress.Backend at download time rather than used directly.
        /// </summary>
        private const string GamesCollectionUrl = "https://updates.example/GamesCollection.json";

        private readonly IPathProvider _paths;
        private readonly IFileService _files;
        private readonly ILoggerService _log;

        /// <summary>
        /// Holds each distinct exe found by LoadFilePaths; nothing here clears it, so repeated
        /// scans only append names not yet present.
        /// </summary>
        public ObservableCollection<FileModel> FileCollection { get; } = new();

        public GameDetectionService(IPathProvider paths, IFileService files, ILoggerService log)
        {
            _paths = paths;
            _files = files;
            _log = log;
        }

        public async Task<ObservableCollection<BaseGamesModel>> GetGamesCollectionAsync(string? source = null)
        {
            // source is only written to the log; the download always uses the fixed catalogue URL.
            _log.Log("Loading GamesCollection.... Source: " + source);
            return await _files.DownloadJsonAsync<ObservableCollection<BaseGamesModel>>(ServerAddress.Backend(GamesCollectionUrl));
        }

        public void LoadFilePaths()
        {
            // Without a saved scan-locations file there is nothing to scan, so the collection is
            // left unchanged.
            if (!File.Exists(_paths.ScanLocationsJson)) return;

            try
            {
                var scanLocations = JsonConvert.DeserializeObject<ObservableCollection<FolderPathModel>>(
                    File.ReadAllText(_paths.ScanLocationsJson));

                foreach (var folder in scanLocations.ToList())
                {
                    try
                    {
                        // Only the direct subfolders of each location are checked for hidden or
                        // system attributes; inside a kept subfolder, every exe at any depth is
                        // collected.
                        foreach (var subfolder in Directory.GetDirectories(folder.Directory))
                        {
                            if (IsHiddenOrSystem(new DirectoryInfo(subfolder))) continue;

                            foreach (var exeFile in Directory.GetFiles(subfolder, "*.exe", SearchOption.AllDirectories))
                            {
                                string exeName = Path.GetFileName(exeFile);

                                // Match on the exe filename only.
                                bool exists = FileCollection.Any(x => x.ExeName.Equals(exeName));
                                // The name comparison is case-sensitive and the first path wins:
                                // if two folders both hold game.exe, only the one scanned first is
                                // kept.
                                if (!exists)
                                {
                                    FileCollection.Add(new FileModel { Path = exeFile, ExeName = exeName });
                                }
                            }
                        }
                    }
                    catch (DirectoryNotFoundException) { /* scan location removed/missing on this machine */ }
                    catch { }
                }
            }
            catch (System.Exception ex)
            {
                // Reached when the locations file cannot be read or parsed; per-folder failures
                // are swallowed above, so one bad location does not stop the others.
                _log.LogError("GameDetectionService.LoadFilePaths", ex);
            }
        }

        public void ScanForNewGames()
        {
            // Delegates both the scan and the creation of new items to the main window view model.
            MainWindowViewModel.GetFilesAddNewItem();
        }

        public UserGames? GetUserGames(string exeName)
        {
            // Returns the first saved user game that lists this exe, or null if none does.
            foreach (var game in ViewModels.MainPageViewModel.UserGamesCollection)
                if (AddGameViewModel.HasExe(game, exeName)) return game;
            return null;
        }

        public BaseGamesModel? GetBaseGames(string exeName)
        {
            // With no catalogue loaded, the method returns here without consulting the locally
            // added games either.
            if (AddGameViewModel.GamesCollection == null)
            {
                _log.Log("GamesCollection = NULL");
                return null;
            }

            // Catalogue entries take precedence over locally added games that share the same exe.
            foreach (var game in AddGameViewModel.GamesCollection)
                if (AddGameViewModel.HasExe(game, exeName)) return game;

            // Also check games the user has added locally but that aren't in GamesCollection yet.
            if (File.Exists(_paths.NewGamesJson))
            {
                // The local file is re-read on every lookup and replaces the shared
                // NewGamesCollection, so edits to it are seen without a restart.
                AddGameViewModel.NewGamesCollection = JsonConvert.DeserializeObject<ObservableCollection<BaseGamesModel>>(
                    File.ReadAllText(_paths.NewGamesJson));

                foreach (var game in AddGameViewModel.NewGamesCollection)
                    if (AddGameViewModel.HasExe(game, exeName)) return game;
            }

            return null;
        }

        public string? GetCurrentProcessName()
        {
            // With no active process, null concatenated with ".exe" gives just ".exe", so the
            // result is never null; a process named game gives game.exe.
            return ForgroundWindow.GetActiveProcess()?.ProcessName + ".exe";
        }

        private static bool IsHiddenOrSystem(FileSystemInfo info)
        {
            // True if either attribute is set.
            return info.Attributes.HasFlag(FileAttributes.System) || info.Attributes.HasFlag(FileAttributes.Hidden);
        }
    }
}
