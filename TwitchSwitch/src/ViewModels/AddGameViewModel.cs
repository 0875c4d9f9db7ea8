/*
 * Lets the user add a game: it lists running windowed programs whose executable is not in any
 * known game list, suggests Twitch categories while the user types, and on confirmation records
 * the game in the new-games list and the user's game list, saves both as JSON and posts it to a
 * backend. Nearly all state is static and shared: the process list, the form model and three game
 * collections that every executable lookup consults. Work started on background tasks changes
 * bound collections only through the UI dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection.Metadata.Ecma335;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Twitch_Switch.Commands;
using Twitch_Switch.Helper;
using Twitch_Switch.IoC;
using Twitch_Switch.Models;
using Twitch_Switch.Pages;
using TwitchLib.Api.Core.Enums;
using TwitchLib.Api.Helix.Models.Games;
using TwitchLib.Api.Helix.Models.Search;
using TwitchLib.Api.Helix.Models.Streams.GetStreams;
using TwitchLib.Api.Helix.Models.Users.GetUsers;
using static Twitch_Switch.Helper.Error;

namespace Twitch_Switch.ViewModels
{
    /// <summary>
    /// Instances are created per page, but the shared state lives in static members, so every
    /// instance and every static caller sees the same process list, form model and collections.
    /// </summary>
    public class AddGameViewModel : BaseViewModel
    {
        public CommandsViewModel CommandModel { get; set; } = new();
        /// <summary>
        /// One client reused by every InsertGame call instead of a new one per request.
        /// </summary>
        private static readonly HttpClient _insertHttp = new HttpClient();
        public UserGames UserGames { get; set; } = new();

        /// <summary>
        /// Running programs offered for adding, filled by GetProcessList; LoadNewGame uses an
        /// entry's position as the selected index.
        /// </summary>
        public static ObservableCollection<AddGame> ProcessCollection { get; set; } = new();
        /// <summary>
        /// Inside this class the name AddGame means this property, so static members of the model
        /// type are reached as Models.AddGame.
        /// </summary>
        public static AddGame AddGame { get; set; } = new();

        public static AddGamePage? GetAddGamePage
        {
            get
            {
                // Returns the first open window of that page type, or null when none is open.
                return Application.Current.Windows.OfType<AddGamePage>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Known games; while this is null or empty, GetProcessList lists nothing.
        /// </summary>
        public static ObservableCollection<BaseGamesModel>? GamesCollection { get; set; }
        private static ObservableCollection<BaseGamesModel>? _newGamesCollection;
        /// <summary>
        /// Replaced when NewGames.json is read again; StaticPropertyChanged lets bound views follow.
        /// </summary>
        public static ObservableCollection<BaseGamesModel>? NewGamesCollection
        {
            get => _newGamesCollection;
            set { _newGamesCollection = value; StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(NewGamesCollection))); }
        }
        /// <summary>
        /// Raised only by the NewGamesCollection setter, with a null sender, because static
        /// properties have no instance to report from.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;
        public static ObservableCollection<BaseGamesModel>? NewCollection { get; set; }

        /// <summary>
        /// Reset to false at the start of each AddGameToCollection call and set true when one of
        /// the game's executables is already known.
        /// </summary>
        public static bool GameExist { get; set; }
        /// <summary>
        /// True when the last category search returned no game list, false when it returned one.
        /// </summary>
        public static bool IsInputNull { get; set; }

        public static UserGames Promogame { get; set; }

        public AddGameViewModel(string process = "")
        {

            // Suggestions from an earlier page are cleared in both branches; offline, a single
            // placeholder entry is shown in their place.
            if (MainWindowViewModel.InternetCheck.IsConnected)
            {
                Models.AddGame.SelectCategoryCollection.Clear();

                // Enumerating processes runs on a background task so construction does not wait
                // for it.
                Task.Run(() => GetProcessList());
            }
            else
            {
                Models.AddGame.SelectCategoryCollection.Clear();
                Models.AddGame.SelectCategoryCollection.Add(new() { category = "No Internet Connection..." });
            }

            // An empty process name leaves the selection unchanged.
            LoadNewGame(process);

            //Set username in settings
            if (!string.IsNullOrWhiteSpace(Twitch_Switch.Properties.Settings.Default.AccessToken) && string.IsNullOrWhiteSpace(Twitch_Switch.Properties.Settings.Default.Username))
            {
                Task.Run(async () =>
                {
                    User user = await MainWindowViewModel.TwitchHelixApi.GetUser("");

                    Twitch_Switch.Properties.Settings.Default.Username = user.Login;
                    Twitch_Switch.Properties.Settings.Default.Save();
                });
            }
        }

        /// <summary>
        /// The item must be a BaseGamesModel, or the cast throws; it is removed from the new-games
        /// list, which is saved, and then from the user's games.
        /// </summary>
        public static void RemoveNewGame(object item)
        {
            Application.Current.Dispatcher.Invoke(() => NewGamesCollection.Remove((BaseGamesModel)item));

            SaveCollection.WriteAllText(MainWindowViewModel.JsonNewGamesCollection, NewGamesCollection, CurrentMethod.GetCurrentMethod());

            // Iterates a copy so entries can be removed inside the loop; the user list is saved
            // after each removal.
            foreach (UserGames currentGame in MainPageViewModel.UserGamesCollection.ToList())
            {
                if (currentGame.Equals((BaseGamesModel)item))
                {
                    MainPageViewModel.UserGamesCollection.Remove(currentGame);
                    SaveCollection.WriteAllText(MainWindowViewModel.JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, CurrentMethod.GetCurrentMethod());
                }
            }

            // Clears the form's removal flag once the game is gone.
            AddGame.RemoveApplication = false;
        }

        /// <summary>
        /// Selects the given process in the form and fills the application name from the file list;
        /// for "game.exe" the entry whose Process is "game" is matched.
        /// </summary>
        public static void LoadNewGame(string process)
        {
            if (!string.IsNullOrWhiteSpace(process))
            {
                int index = 0;
                foreach (AddGame addGame in ProcessCollection)
                {
                    if (addGame.Process.Equals(process.Replace(".exe", string.Empty)))
                    {
                        AddGame.SelectedIndex = index;

                        foreach (FileModel app in MainWindowViewModel.FileCollection)
                        {
                            // Here the full string, including ".exe", is compared with each file's
                            // ExeName, and the last match sets the product name.
                            if (process == app.ExeName)
                            {
                                AddGame.Application = app.ProductName;
                            }
                        }
                        continue;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Searches Twitch categories for the typed text and fills the suggestion list; offline it
        /// does nothing.
        /// </summary>
        public static async Task KeyDownCategoryEvent(string input)
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected) return;

            try
            {
                // Empty or blank input clears all suggestions; other input only appends.
                if (string.IsNullOrWhiteSpace(input))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                        Models.AddGame.SelectCategoryCollection.Clear()
                    );
                }

                if (!string.IsNullOrWhiteSpace(input))
                {

                    SearchCategoriesResponse result = await MainWindowViewModel.TwitchHelixApi.SearchGames(input);

                    if (result.Games != null)
                        {
                        IsInputNull = false;

                        foreach (Game item in result.Games)
                        {
                            // A category already listed by name is not added twice, so results of
                            // earlier keystrokes stay in the list.
                            if (!Models.AddGame.SelectCategoryCollection.Any(x => x.category == item.Name))
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    Models.AddGame.SelectCategoryCollection.Add(new()
                                    {
                                        category = item.Name,
                                        boxArtUrl = item.BoxArtUrl
                                    });
                                });

                            }
                        }
                    }
                    else
                    {
                        IsInputNull = true;
                    }
                }
            }
            catch (WebException)
            {
               // A web failure restarts the connection check instead of reporting an error.
               MainWindowViewModel.InternetCheck.Start();
            }
            catch (Exception e)
            {
                // Any other failure is reported and the method returns normally.
                NewError("Search Category", e);
            }
        }

        /// <summary>
        /// Rebuilds the list of running programs that have a window and whose executable is not yet
        /// in any game list.
        /// </summary>
        public static void GetProcessList()
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected) return;
            // Without an application object there is no dispatcher to run collection changes on.
            if (Application.Current == null) return;

            Application.Current.Dispatcher.Invoke(() => ProcessCollection.Clear());

            // Loads the stored new games first so ExeExists also checks them.
            LoadNewGamesCollection();

            foreach (Process process in Process.GetProcesses())
            {
                // Disposes each Process object at the end of its iteration.
                using var processHandle = process;
                if (process.MainWindowTitle != string.Empty)
                {
                    if (GamesCollection != null && NewGamesCollection != null)
                    {
                        // These returns end the whole scan, not just the current process, leaving
                        // the list partly built.
                        if (GamesCollection.Count == 0)
                            return;

                        // ProcessName has no extension, so ".exe" is appended before the lookup;
                        // "game" is checked as "game.exe".
                        if (!ExeExists(process.ProcessName + ".exe"))
                        {
                            // Duplicate process names are added once, compared case-insensitively.
                            if (!ProcessCollection.Any(item => item.Process.Equals(process.ProcessName, StringComparison.OrdinalIgnoreCase)))
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ProcessCollection.Add(new()
                                    {
                                        Process = process.ProcessName
                                    });
                                });
                            }

                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        public static bool ExeExists(string exeName)
        {
            // True when the name is found in the known games, the new games or the user's games,
            // checked in that order.
            return
                ContainsExe(GamesCollection, exeName)
                ||
                ContainsExe(NewGamesCollection, exeName)
                ||
                ContainsExe(MainPageViewModel.UserGamesCollection, exeName); 
        }

        private static bool ContainsExe(IEnumerable<BaseGamesModel>? games, string exeName)
        {
            // A null collection counts as not containing the name.
            return games?.Any(game => HasExe(game, exeName)) == true;
        }

        public static bool HasExe(BaseGamesModel? game, string exeName)
        {
            // A game, its executables or its win32 list may be null, and each case yields false;
            // null entries in the list are skipped.
            var exes = game?.executables?.win32;

            return exes?
            .Where(exe => exe != null)
            .SelectMany(SplitExeNames)
            .Any(exe =>
                string.Equals(exe, exeName?.Trim(), StringComparison.OrdinalIgnoreCase)
            ) == true;
        }

        private static IEnumerable<string> SplitExeNames(string value)
        {
            // One entry may hold several names, split at whitespace that follows ".exe": "My
            // Game.exe  Launcher.EXE" gives "My Game.exe" and "Launcher.EXE", and the space inside
            // the first name is kept; matching then ignores case and trims the searched name.
            return Regex.Split(
                value.Trim(),
                @"(?<=\.exe)\s+",
                RegexOptions.IgnoreCase
            );
        }

        public static void LoadNewGamesCollection()
        {
            // Ensures a non-null collection even when no file exists yet.
            if (NewGamesCollection == null)
            {
                NewGamesCollection = new();
            }

            if (File.Exists(MainWindowViewModel.JsonNewGamesCollection))
            {
                // The file is read before the comparison below, so it compares the stored list.
                NewGamesCollection = JsonConvert.DeserializeObject<ObservableCollection<BaseGamesModel>>(File.ReadAllText(MainWindowViewModel.JsonNewGamesCollection));
                // Drops stored entries that are now among the known games.
                CompareCollectionsRemoveItem();
            }
        }

        /// <summary>
        /// New Games Collection
        /// </summary>
        public static void CompareCollectionsRemoveItem()
        {
            try
            {
                // Iterates a copy because items are removed inside the loop; the file is rewritten
                // after each removal, so it matches the list even if a later step throws.
                foreach (BaseGamesModel item in NewGamesCollection.ToList())
                {
                    // Before the known games are loaded there is nothing to compare with.
                    if (GamesCollection?.Any(x => x.Equals(item)) == true)
                    {
                        Application.Current.Dispatcher.Invoke(() => NewGamesCollection.Remove(item));

                        File.WriteAllText(MainWindowViewModel.JsonNewGamesCollection, JsonConvert.SerializeObject(NewGamesCollection, Formatting.Indented));
                    }
                }
            }
            catch (Exception e)
            {
                NewError("Compare New Games", e);
            }
        }

        /// <summary>
        /// Posts the game to the backend as UTF-8 JSON. The executable and client names come from
        /// the form, not the parameters, and client stays null when none is entered; the response
        /// body is read and discarded, and failures are reported, not rethrown, so the caller goes
        /// on saving locally.
        /// </summary>
        public static async Task InsertGame(string? category, string? application, string? boxArtUrl, string username = "anonymous")
        {
            try
            {
                string? client = null;

                if (!string.IsNullOrWhiteSpace(AddGame.Client))
                {
                    client = AddGame.Client + ".exe";
                }

                StringContent content = new(
                    JsonConvert.SerializeObject(new
                    {
                        category = category,
                        application = application,
                        exeName = AddGame.ExeName + ".exe",
                        client = client,
                        boxArtUrl = boxArtUrl,
                        username = username
                    }),
                    Encoding.UTF8,
                    "application/json"
                );

                HttpResponseMessage response = await _insertHttp.PostAsync(ServerAddress.Backend("https://games.example/api/games_create"), content);
                await response.Content.ReadAsStringAsync();

                return;
            }
            catch (Exception e)
            {
                NewError("Insert New Game", e);
            }

        }

        /// <summary>
        /// Adds the game in the form when none of its executables is known yet: the game is stored
        /// in the new-games list, posted to the backend, and added to the user's games, and both
        /// lists are saved.
        /// </summary>
        public static async Task AddGameToCollection()
        {
            GameExist = false;

            string Application = AddGame.Application;
            string Category;

            List<string> exeNames = new List<string>();

            // With ExeName "game" and Client "launcher" the list is "game.exe", "launcher.exe";
            // without a client it holds only the first name.
            exeNames.Add(AddGame.ExeName + ".exe");

            if (!string.IsNullOrWhiteSpace(AddGame.Client))
            {
                exeNames.Add(AddGame.Client + ".exe");
            }

            bool exists = exeNames.Any(ExeExists);

            if (!exists)
            {
                // Box art is requested at 175 by 247, the same size SetCollection uses.
                string? boxArtUrl = await MainWindowViewModel.TwitchHelixApi.GetBoxArtUrl(Application, "175", "247");

                Category = await MainWindowViewModel.TwitchHelixApi.GetGameName(AddGame.Application);

                // Added before the file write below, so the saved new-games file includes it.
                SetNewGameToCollection(new()
                {
                    boxArtUrl = boxArtUrl,
                    category = Category,
                    application = Application,
                    executables = new()
                    {
                        win32 = exeNames
                    }
                });

                // Awaited, but InsertGame reports its own failures, so the local saves below still
                // run.
                await InsertGame(Category, Application, boxArtUrl, Properties.Settings.Default.Username);

                File.WriteAllText(MainWindowViewModel.JsonNewGamesCollection, JsonConvert.SerializeObject(NewGamesCollection, Formatting.Indented));

                //Add new game to actual collection -> bug if existed game is not saved in JSON
                MainPageViewModel.UserGamesCollection.Add(new()
                {
                    boxArtUrl = boxArtUrl,
                    category = Category,
                    application = Application,
                    executables = new()
                    {
                        win32 = exeNames
                    }
                });

                SaveCollection.WriteAllText(MainWindowViewModel.JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, CurrentMethod.GetCurrentMethod());
            }
            else
            {
                // Nothing is saved in this branch; callers can read GameExist to tell the two
                // outcomes apart.
                MessageBox.Show("Game already exists");
                GameExist = true;
            }
        }

        /// <summary>
        /// Removal needs a selected item and the global removal switch.
        /// </summary>
        public static bool CanExecuteRemoveGameButton(object item)
        {
            if (item == null) return false;
            if (!MainWindowViewModel.RemoveEnable) return false;

            return true;
        }

        /// <summary>
        /// Requires a connection, a saved token and an executable name; then it is true only when
        /// the executable differs from the client and exactly one of application and category is
        /// filled in, and false when both or neither are.
        /// </summary>
        public static bool CanExecuteAddGameButton(object ExeName)
        {
            if (MainWindowViewModel.InternetCheck.IsConnected)
            {
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(AddGame.ExeName))
                {
                    if (!string.IsNullOrWhiteSpace(AddGame.Application) && !string.IsNullOrWhiteSpace(AddGame.Category))
                    {
                        return false;
                    }
                    else if (AddGame.ExeName == AddGame.Client)
                    {
                        return false;
                    }
                    else if (!string.IsNullOrWhiteSpace(AddGame.Application) || !string.IsNullOrWhiteSpace(AddGame.Category))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Save new game in JSON 
        /// </summary>
        private static void SetNewGameToCollection(BaseGamesModel item)
        {
            // Creating the list through the setter raises StaticPropertyChanged so bound views
            // pick it up.
            if (NewGamesCollection == null)
            {
                NewGamesCollection = new();
            }

            NewGamesCollection.Add(item);
        }

        public async Task ShowAddGamePage()
        {
            // Navigation happens by setting the page on the shared ApplicationViewModel from the
            // container.
            IoContainer.Get<ApplicationViewModel>().CurrentPage = ApplicationPage.AddGamePage;
            // interface pager switch animation time
            await Task.Delay(1);
        }

        /// <summary>
        /// Set json for Combobox twitch games
        /// </summary>
        public static async void SetCollection()
        {
            string JsonNewCollection = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch\\Database\\NewCollection.json";
            // Rebuilt on every call; GamesCollection must not be null here, or the loop throws.
            NewCollection = new();

            foreach (BaseGamesModel item in GamesCollection)
            {
                string? BoxArtUrl = await MainWindowViewModel.TwitchHelixApi.GetBoxArtUrl(item.category, "175", "247");

                // Entries equal to one already added are skipped; each copy gets its box art
                // looked up by category name.
                if (!NewCollection.Any(x => x.Equals(item)))
                {
                    NewCollection.Add(new()
                    {
                        boxArtUrl = BoxArtUrl,
                        category = item.category,
                        application = item.application,
                        executables = new()
                        {
                            win32 = item.executables.win32
                        }

                    });
                }
            }
            // Written once after the loop; since the method is async void, a failure here cannot
            // be awaited or caught by the caller.
            File.WriteAllText(JsonNewCollection, JsonConvert.SerializeObject(NewCollection, Formatting.Indented));
        }

        public static async void DownloadGames()
        {
            string JsonGamesCollection = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch\\TwitchGames.json";
        }
    }
}
