/*
 * Static command handlers and the RelayCommand properties that XAML binds to, for navigation,
 * Twitch actions, OBS control, game and title lists, settings and window control. Each property
 * wraps one private handler and, for some, a can-execute predicate, so every instance exposes its
 * own RelayCommand objects over the same static methods. Handlers share static state: the
 * MainWindowViewModel singleton and its services, page view models, the Settings.Default store and
 * the CanLogin and HostClient fields here. Navigation handlers drive MainWindow.MainFrame and
 * record LastPage, which RemoveGame and SaveGame later read to pick the page to return to.
 */
using RenmeLix.Reflection;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TwitchLib.Client.Enums;
using TwitchLib.Client.Events;
using TwitchLib.Client.Interfaces;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Helper;
using Twitch_Switch.Hud;
using Twitch_Switch.Models;
using Twitch_Switch.OBS;
using Twitch_Switch.Pages;
using Twitch_Switch.Properties;
using Twitch_Switch.Twitch;
using Twitch_Switch.ViewModels;
using Twitch_Switch.Views;
using Twitch_Switch_Admin.Model;
using Stream = TwitchLib.Api.Helix.Models.Streams.GetStreams.Stream;

namespace Twitch_Switch.Commands
{
    public partial class CommandsViewModel
    {
        /// <summary>
        /// Gate for LoginCommand; Login sets it to false, and _CanLogin then reports false while it
        /// stays so.
        /// </summary>
        public static bool CanLogin = true;
        /// <summary>
        /// Chat client from the last SendMessage call, stored alongside
        /// MainWindowViewModel.TwitchClient so its event handlers can be attached.
        /// </summary>
        private static ITwitchClient HostClient;

        /// <summary>
        /// First open MainWindow among the application's windows, or null if none is open; the
        /// navigation handlers dereference it without a null check.
        /// </summary>
        public static MainWindow GetMainWindow
        {
            get { return Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(); }
        }

        public static EditPageViewModel GetEditViewModel
        {
            get { return Application.Current.Windows.OfType<EditPageViewModel>().FirstOrDefault(); }
        }

        /// <summary>
        /// Bound to the window's closing event: stops every timer MainWindowViewModel owns, then
        /// writes a separator line to the log.
        /// </summary>
        private static void Closing(object obj)
        {
            MainWindowViewModel.StopAllTimer();

            Logger.Log("Closing------------------------------------------------------");
        }

        private static void RateThisApp(object obj)
        {
            // UseShellExecute = true makes Process.Start hand the link to the default browser, as
            // .NET Core does not do so by itself.
            Process.Start(new ProcessStartInfo("https://obsproject.com/forum/resources/twitch-switch.653/rate") { UseShellExecute = true });
            // Clearing and saving the flag keeps the rating prompt from showing on later starts.
            Settings.Default.ShowRateThisApp = false;
            Settings.Default.Save();
        }

        private static void RetryInternet(object obj)
        {
            MainWindowViewModel.InternetCheck.Reconnect();
        }

        /// <summary>
        /// Hides the update banner first, then lets UpdateService run its interactive check.
        /// </summary>
        private static void UpdateAvailable(object obj)
        {
            MainWindowViewModel.Instance.ShowUpdate = false;
            UpdateService.CheckInteractive();
        }

        /// <summary>
        /// Can-execute for StartHostingCommand: true only for a non-blank channel name. The cast
        /// means a non-string parameter throws InvalidCastException.
        /// </summary>
        private static bool CanHost(object host)
        {
            return !string.IsNullOrWhiteSpace((string)host);
        }

        private static async void StartHosting(object obj)
        {
            try
            {
                // Offline returns silently; nothing is logged or shown.
                if (!MainWindowViewModel.InternetCheck.IsConnected) return;

                var type = "host";

                // The type becomes "raid" when StreamLive reports the user's stream as live, and
                // stays "host" otherwise.
                if (await MainWindowViewModel.TwitchHelixApi.StreamLive())
                    type = "raid";

                // Any exception from the live check or the raid is passed to Error.NewError with
                // the current method name.
                await HostRaidChannel(obj, type);
            }
            catch (Exception ex)
            {
                Error.NewError(CurrentMethod.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Starts a raid on the given channel through the Helix API, then opens that channel's page
        /// in the browser via OpenStreamUrl.
        /// </summary>
        private static async Task HostRaidChannel(object obj, string type)
        {
            var channel = (string) obj;

            // Checked again because the live check awaited before this call can take time, during
            // which the connection may drop.
            if (!MainWindowViewModel.InternetCheck.IsConnected) return;

            await MainWindowViewModel.TwitchHelixApi.StartRaid(channel);
            OpenStreamUrl(channel);
        }

        /// <summary>
        /// Applies a typed title to the Twitch channel and keeps it in the saved title list. Errors
        /// are only logged, not shown.
        /// </summary>
        private static async void UpdateDashboard(object title)
        {
            try
            {
                var item = (string) title;

                if (string.IsNullOrWhiteSpace(item)) return;

                if (!MainWindowViewModel.InternetCheck.IsConnected) return;

                // CommandsInTitle expands any commands in the typed text; the expanded result is
                // what goes to Twitch and to GetChannel.
                var commandTitle = await MainWindowViewModel.CommandsInTitle(item);
                // The first argument is passed empty; only the expanded title is supplied.
                await MainWindowViewModel.TwitchHelixApi.UpdateChannel("", commandTitle);
                await MainWindowViewModel.GetChannel(commandTitle);
                // The raw typed text, not the expanded one, is saved to the JSON title collection,
                // so stored entries keep their commands for reuse.
                LoadCollection.SaveItem(DashboardPageViewModel.UserTitleCollection, item, MainWindowViewModel.JsonUserTitleCollection);
            }
            catch (Exception ex)
            {
                Logger.Log("UpdateDashboard: " + ex.Message);
            }
        }

        /// <summary>
        /// Navigation handlers share one pattern: blocked while the welcome message is showing, and
        /// no new page is created when the frame already shows one with the same Title.
        /// </summary>
        private static void OpenDashboardPage(object obj)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            // The cast uses "as", so content that is not a Page gives null and the Title access
            // throws.
            if ((GetMainWindow.MainFrame.Content as Page).Title != "DashboardPage")
            {
                // Only the dashboard and games pages record LastPage, the value RemoveGame and
                // SaveGame use to go back.
                MainWindowViewModel.Instance.LastPage = "DashboardPage";
                GetMainWindow.MainFrame.Navigate(new DashboardPage());
            }
        }

        /// <summary>
        /// Opens a Twitch channel page for the given name; null, non-string or blank input does
        /// nothing.
        /// </summary>
        private static void OpenStreamUrl(object channel)
        {
            try
            {
                var name = (channel as string)?.Trim();
                if (string.IsNullOrWhiteSpace(name)) return;

                // EscapeDataString percent-encodes the trimmed name, so "my channel" becomes
                // "my%20channel" in the path.
                var url = "https://twitch.tv/" + Uri.EscapeDataString(name);
                Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Error.NewError(nameof(OpenStreamUrl), ex);
                Logger.Log("OpenStreamUrl: " + ex.Message);
            }
        }

        //Add an advertisement
        private static async void DashboardAdvertising(object duration)
        {
            // Offline returns before the try, so no error is recorded.
            if (!MainWindowViewModel.InternetCheck.IsConnected) return;

            try
            {
                // Duration command for the post-roll
                var length = (CommercialLength)Convert.ToInt32((string)duration);

                // The length comes from Convert.ToInt32 of the string parameter cast to
                // CommercialLength: "60" becomes 60. A null string gives 0, and a non-numeric one
                // throws FormatException, which the catch below records and logs.
                await MainWindowViewModel.TwitchHelixApi.StartCommercial(length);

                //start pre-roll timer
                DashboardPageViewModel.PreRollTimer.Start();
            }
            catch (Exception ex)
            {
                Error.NewError(nameof(DashboardAdvertising), ex);
                Logger.Log("DashboardAdvertising: " + ex.Message);
            }
        }

        /// <summary>
        /// Toggles one dashboard statistic, chosen by the button tag, between its value and the "-"
        /// placeholder, writing the result back to the matching DashboardPageViewModel property.
        /// Unknown tags do nothing, and exceptions are swallowed.
        /// </summary>
        private static async void HideProperty(object tag)
        {
            try
            {
                var property = (string) tag;

                switch (property)
                {
                    case "FOLLOWER":
                        DashboardPageViewModel.Instance.Follower =
                        await HideProperty(DashboardPageViewModel.Instance.Follower, property);
                        break;
                    case "VIEWER":
                        DashboardPageViewModel.Instance.Viewer =
                            await HideProperty(DashboardPageViewModel.Instance.Viewer, property);
                        break;
                    case "VIEWS":
                        DashboardPageViewModel.Instance.Views =
                            await HideProperty(DashboardPageViewModel.Instance.Views, property);
                        break;
                    case "SUBSCRIBER":
                        DashboardPageViewModel.Instance.Subscriber =
                            await HideProperty(DashboardPageViewModel.Instance.Subscriber, property);
                        break;
                    case "SUB POINTS":
                        DashboardPageViewModel.Instance.SubPoints =
                            await HideProperty(DashboardPageViewModel.Instance.SubPoints, property);
                        break;
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Returns the new text for one statistic. "-" means hidden: the live value is fetched and
        /// the Hide setting cleared. Any other value hides it: the Hide setting is set and "-"
        /// returned. Offline returns the amount unchanged, so the toggle has no effect.
        /// </summary>
        private static async Task<string> HideProperty(string amount, string property)
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected) return amount;

            if (amount == "-")
            {
                var tagvalue = string.Empty;

                // All four lookups run whichever property was asked for; each switch case below
                // uses only one of them.
                var sub = await MainWindowViewModel.TwitchHelixApi.GetSubscriber();
                var follower = await MainWindowViewModel.TwitchHelixApi.GetFollower();
                var user = await MainWindowViewModel.TwitchHelixApi.GetUser("");
                Stream stream = null;

                // A live stream is looked up only when StreamLive is true, so the viewer case
                // falls back to "0" when offline on Twitch.
                if (await MainWindowViewModel.TwitchHelixApi.StreamLive())
                    stream = await MainWindowViewModel.TwitchHelixApi.GetLiveStream();

                switch (property)
                {
                    case "FOLLOWER":
                        tagvalue = follower.Total.ToString();
                        Settings.Default.HideFollower = false;
                        break;
                    case "VIEWER":
                        tagvalue = stream != null ? stream.ViewerCount.ToString() : "0";
                        Settings.Default.HideViewer = false;
                        break;
                    case "VIEWS":
                        tagvalue = user.ViewCount.ToString();
                        Settings.Default.HideViews = false;
                        break;
                    case "SUBSCRIBER":
                        tagvalue = sub.Total.ToString();
                        Settings.Default.HideSubcriber = false;
                        break;
                    case "SUB POINTS":
                        // Sub points are worked out from the subscriber result by
                        // DashboardPageViewModel.GetSubPoints.
                        tagvalue = DashboardPageViewModel.GetSubPoints(sub);
                        Settings.Default.HideSubPoints = false;
                        break;
                }

                // Saved after each toggle so the hidden state survives a restart.
                Settings.Default.Save();
                return tagvalue;
            }

            // Reached for any value other than "-", including "0".
            switch (property)
            {
                case "FOLLOWER":
                    Settings.Default.HideFollower = true;
                    break;
                case "VIEWER":
                    Settings.Default.HideViewer = true;
                    break;
                case "VIEWS":
                    Settings.Default.HideViews = true;
                    break;
                case "SUBSCRIBER":
                    Settings.Default.HideSubcriber = true;
                    break;
                case "SUB POINTS":
                    Settings.Default.HideSubPoints = true;
                    break;
            }

            Settings.Default.Save();

            return "-";
        }

        private static void OpenHelpPage(object obj)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "HelpPage")
                GetMainWindow.MainFrame.Navigate(new HelpPage());
        }

        public bool Testmethod(bool isInternetConnected)
        {
            return isInternetConnected;
        }

        /// <summary>
        /// Login is allowed only when CanLogin is true and the internet check reports a connection.
        /// </summary>
        private static bool _CanLogin(object obj)
        {
            return CanLogin && MainWindowViewModel.InternetCheck.IsConnected;
        }

        /// <summary>
        /// Starts a fresh OAuth login: clears the stored access token, stops the status timer,
        /// resets the shown status and user name, and turns off commercials before StartLogin runs.
        /// </summary>
        private static void Login(object owner)
        {
            // After a failed login the refresh token is also dropped, so the next attempt cannot
            // reuse it and goes through the full sign-in.
            if (MainWindowViewModel.Instance.BadLogin)
            {
                Settings.Default.RefreshToken = string.Empty;
                MainWindowViewModel.Instance.BadLogin = false;
            }

            // Disables LoginCommand through _CanLogin so the user cannot start a second login
            // while this one runs.
            CanLogin = false;
            Settings.Default.AccessToken = string.Empty;
            Settings.Default.Save();
            MainWindowViewModel.TwitchStatusTimer.Stop();
            MainWindowViewModel.Instance.Status = "Trying to Login...";
            MainWindowViewModel.Instance.UserName = string.Empty;
            OptionsPageViewModel.OptionsModel.IsCommercialEnabled = false;
            MainWindowViewModel.OAuth.StartLogin();
        }

        /// <summary>
        /// Removes the first game whose application matches the parameter from both the user and
        /// the new-games collections, writes both to their JSON files, logs, and returns to the
        /// page named by LastPage. It returns early when either collection is null.
        /// </summary>
        private static void RemoveGame(object application)
        {
            if (MainPageViewModel.UserGamesCollection == null)
                return;

            if (AddGameViewModel.NewGamesCollection == null)
                return;

            var item = (string)application;
            foreach (var game in MainPageViewModel.UserGamesCollection)
                if (game.application == item)
                {
                    MainPageViewModel.UserGamesCollection.Remove(game);
                    AddGameViewModel.NewGamesCollection.Remove(game);

                    SaveCollection.WriteAllText(MainWindowViewModel.JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, CurrentMethod.GetCurrentMethod());
                    SaveCollection.WriteAllText(MainWindowViewModel.JsonNewGamesCollection, AddGameViewModel.NewGamesCollection, CurrentMethod.GetCurrentMethod());
                    // The break stops the foreach right after the removals; advancing the
                    // enumerator after changing the collection would throw
                    // InvalidOperationException.
                    break;
                }
            // Logged whether or not a matching game was found.
            Logger.Log("Game Removed: " + item);

            // Any LastPage other than "DashboardPage" returns to MainPage.
            if (MainWindowViewModel.Instance.LastPage == "DashboardPage")
                GetMainWindow.MainFrame.Navigate(new DashboardPage());
            else
                GetMainWindow.MainFrame.Navigate(new MainPage());
        }

        private static async void Test(object obj)
        {
            await MainWindowViewModel.TwitchHelixApi.ValidateToken(Settings.Default.AccessToken);
        }

        /// <summary>
        /// Opens the url of the chosen live-stream user in the browser; offline or null input does
        /// nothing.
        /// </summary>
        private static void LiveStream(object livestreamuser)
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected) return;

            if (livestreamuser == null) return;

            // A parameter that is not a Twitch_Switch_Admin.Model.User throws
            // InvalidCastException.
            Process.Start(new ProcessStartInfo(((Twitch_Switch_Admin.Model.User) livestreamuser).url) { UseShellExecute = true });
        }

        private static void CommunityPage(object obj)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "CommunityPage")
                GetMainWindow.MainFrame.Navigate(new CommunityPage());
        }

        private static void ChangeUser(object obj)
        {
            Process.Start(new ProcessStartInfo("https://www.twitch.tv/settings/connections") { UseShellExecute = true });
        }

        /// <summary>
        /// Bound to a checkbox: checked starts the commercial timer; unchecked calls SetDuration
        /// and then stops it. A null parameter throws on the bool cast.
        /// </summary>
        private static void RunCommercial(object IsChecked)
        {
            if ((bool)IsChecked)
                MainWindowViewModel.RunCommercialTimer.Start();
            else
            {
                OptionsPageViewModel.SetDuration();
                MainWindowViewModel.RunCommercialTimer.Stop();
            }
        }

        /// <summary>
        /// Turns on RemoveApplication when an item is selected; clearing the selection leaves the
        /// flag as it was.
        /// </summary>
        private static void RemoveApplicationVisibilty(object SelectedItem)
        {
            if ((BaseGamesModel)SelectedItem != null)
                AddGameViewModel.AddGame.RemoveApplication = true;
        }

        private static void RemoveFolder(object item)
        {
            OptionsPageViewModel.RemoveFolderPath((FolderPathModel) item);
        }

        private static void AddFolderPath(object obj)
        {
            OptionsPageViewModel.AddFolderPath();
        }

        private static void CloseWelcomeMsg(object obj)
        {
            MainWindowViewModel.Instance.ShowWelcomeMsgAgain = false;
        }

        /// <summary>
        /// Opens the add-game page prefilled with the detected process name and clears the new-game
        /// prompt.
        /// </summary>
        private static void NewGame(object process)
        {
            GetMainWindow.MainFrame.Navigate(new AddGamePage((string)process));
            MainWindowViewModel.Instance.IsNewGame = false;
        }

        private static void DisableGame(object SelectedItem)
        {
            EditPageViewModel.DisableGame((UserGames)SelectedItem);
        }

        private static void TagKeyDown(object input)
        {
        }

        /// <summary>
        /// Picks one of three fixed links by button name; any name other than the two checked here
        /// opens the last link.
        /// </summary>
        private static void AboutLink(object btnName)
        {
            if ((string)btnName == "TwitchBtn")
                Process.Start("explorer", "https://www.twitch.tv/evnonixtv");
            else if ((string)btnName == "Donate")
                Process.Start("explorer", "https://paypal.me/evnonix");
            else
                Process.Start("explorer", "https://discord.gg/example");
        }

        private static void ObsPageFunction(object x)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "ObsPage")
                GetMainWindow.MainFrame.Navigate(new Twitch_Switch.OBS.ObsPage());
        }

        private static void HudPageFunction(object x)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "HudPage")
                GetMainWindow.MainFrame.Navigate(new Twitch_Switch.Hud.HudPage());
        }

        /// <summary>
        /// Saves OBS connection settings, then connects through the IObsService from the service
        /// container. Errors go to Error.NewError.
        /// </summary>
        private static async void ObsConnect(object passwordBoxObj)
        {
            try
            {
                var vm = Twitch_Switch.OBS.ObsPageViewModel.Current;
                if (vm is null) return;

                // The PasswordBox itself is passed because its Password property is not a
                // dependency property and cannot be data-bound; with no box the view model's
                // Password is used.
                var password = (passwordBoxObj as PasswordBox)?.Password ?? vm.Password;
                var host     = vm.Host;
                var port     = vm.Port;

                Twitch_Switch.Properties.Settings.Default.ObsHost     = host;
                Twitch_Switch.Properties.Settings.Default.ObsPort     = port;

                // With an IPasswordVault registered, the password goes to the vault; without one
                // it is stored in the settings.
                var passwordVault = App.Services?.GetService(typeof(IPasswordVault)) as IPasswordVault;
                if (passwordVault != null)
                    passwordVault.SetObsPassword(password);
                else
                    Twitch_Switch.Properties.Settings.Default.ObsPassword = password;

                Twitch_Switch.Properties.Settings.Default.ObsAutoConnect = vm.AutoConnect;

                // Settings are saved before connecting, so they persist even when ConnectAsync
                // fails.
                Twitch_Switch.Properties.Settings.Default.Save();

                await App.Services.GetRequiredService<IObsService>().ConnectAsync(host, port, password);
            }
            catch (Exception ex)
            {
                Error.NewError(nameof(ObsConnect), ex);
            }
        }

        private static void ObsDisconnect(object x)
        {
            try
            {
                App.Services.GetRequiredService<IObsService>().Disconnect();
            }
            catch (Exception ex) { Error.NewError(nameof(ObsDisconnect), ex); }
        }

        /// <summary>
        /// Flips the page's Streaming flag at once, then asks the OBS service to toggle;
        /// ObsToggleRecord does the same for recording.
        /// </summary>
        private static void ObsToggleStream(object x)
        {
            try
            {
                var vm = Twitch_Switch.OBS.ObsPageViewModel.Current;
                if (vm != null) vm.Streaming = !vm.Streaming;

                App.Services.GetRequiredService<IObsService>().ToggleStream();
            }
            catch (Exception ex) { Error.NewError(nameof(ObsToggleStream), ex); }
        }

        private static void ObsToggleRecord(object x)
        {
            try
            {
                var vm = Twitch_Switch.OBS.ObsPageViewModel.Current;
                if (vm != null) vm.Recording = !vm.Recording;

                App.Services.GetRequiredService<IObsService>().ToggleRecord();
            }
            catch (Exception ex) { Error.NewError(nameof(ObsToggleRecord), ex); }
        }

        private static void ObsRefresh(object x)
        {
            try { Twitch_Switch.OBS.ObsPageViewModel.Current?.RefreshAll(); }
            catch (Exception ex) { Error.NewError(nameof(ObsRefresh), ex); }
        }

        private static void AboutPageFunction(object x)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "AboutPage")
                GetMainWindow.MainFrame.Navigate(new AboutPage());
        }

        private static void RunAtStartUp(object runAtStartUp)
        {
            if ((bool) runAtStartUp)
            {
                OptionsPageViewModel.AddApplicationToStartup();
            }
            else
            {
                OptionsPageViewModel.RemoveApplicationFromStartup();
            }
        }

        private static void RemoveNewGame(object item)
        {
             AddGameViewModel.RemoveNewGame(item);
        }

        /// <summary>
        /// Connects a chat client, keeps it in both static fields and attaches the connect and join
        /// handlers; each call subscribes them on the new client it gets back.
        /// </summary>
        private static async void SendMessage(object obj)
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected) return;

            MainWindowViewModel.TwitchClient = HostClient = await MainWindowViewModel.TwitchHelixApi.ConnectChatClient("evnonixtv");
            HostClient.OnJoinedChannel += TwitchClient_OnJoinedChannel;
            HostClient.OnConnected += TwitchClient_OnConnected;
        }

        /// <summary>
        /// The handlers run in order: connected, then this joins the channel, then the join handler
        /// posts the message.
        /// </summary>
        private static void TwitchClient_OnConnected(object sender, OnConnectedArgs e)
        {
            // The join and the message go through MainWindowViewModel.TwitchClient, the client
            // SendMessage connected.
            MainWindowViewModel.TwitchClient.JoinChannel("evnonixtv", false);
        }

        private static void TwitchClient_OnJoinedChannel(object sender, OnJoinedChannelArgs e)
        {
            // The message includes the entry assembly's version, read through AssemblyInfo.
            MainWindowViewModel.TwitchClient.SendMessage(e.Channel, "I use Twitch Switch v." + new AssemblyInfo(Assembly.GetEntryAssembly()).Version + " by Evnonix to update my game on twitch https://tinyurl.com/example", false);
        }

        /// <summary>
        /// Enables the remove-title button only while a title is selected.
        /// </summary>
        private static void TitleListViewSelectionChanged(object SelectedItem)
        {
            if (SelectedItem != null)
                EditPageViewModel.Current.IsRemoveTitleEnabled = true;
            else
                EditPageViewModel.Current.IsRemoveTitleEnabled = false;
        }

        private static void SelectedTitle(object SelectedItem)
        {
            if (SelectedItem != null)
                EditPageViewModel.UserGames.titleName = (string) SelectedItem;
        }

        private static void RemoveTitle(object SelectedItem)
        {
            if (SelectedItem != null)
            {
                EditPageViewModel.UserTitleCollection.Remove((string) SelectedItem);
                SaveCollection.WriteAllText(MainWindowViewModel.JsonUserTitleCollection, EditPageViewModel.UserTitleCollection, CurrentMethod.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Client and application modes exclude each other: checking clears Application, unchecking
        /// clears both Category and Client.
        /// </summary>
        private static void ClientCheckBox(object IsChecked)
        {
            if ((bool)IsChecked)
                AddGameViewModel.AddGame.Application = string.Empty;
            else
                AddGameViewModel.AddGame.Category = AddGameViewModel.AddGame.Client = string.Empty;
        }

        /// <summary>
        /// Toggles whether the add-IP panel is shown; the parameter is not used.
        /// </summary>
        private static void AddIP(object ScrollViewer)
        {

            if (!Settings.Default.ShowAddIP)
                Settings.Default.ShowAddIP = true;
            else
                Settings.Default.ShowAddIP = false;
        }

        /// <summary>
        /// Looks up the MAC address for the entered IP on a worker thread, stores it
        /// base64-encoded, and on success saves the IP and shows "IP - MAC" in the options.
        /// </summary>
        private static async void SaveIP(object ipAddress)
        {
            if (!string.IsNullOrWhiteSpace((string) ipAddress))
            {
                // set macaddress this page only load in when click on add ip address
                // and then restarted wen the user clicks on save again (onlsave two items)
                Settings.Default.MacAddress = await Task.Run(() => OptionsPageViewModel.GetMac((string)ipAddress));

                // A result containing "AAAAAAAA" is treated as not found, so the IP is not saved
                // and the panel stays open.
                if (!Settings.Default.MacAddress.Contains("AAAAAAAA")) // if contains AAAAAAAA its no valid mac address
                {
                    Settings.Default.IpAddress = (string)ipAddress;
                    // BitConverter.ToString formats the first six decoded bytes as hyphenated hex
                    // pairs, such as bytes 1 to 6 giving "01-02-03-04-05-06"; it needs at least
                    // six bytes.
                    OptionsPageViewModel.OptionsModel.IP = (string) ipAddress + " - " + BitConverter.ToString(Convert.FromBase64String(Settings.Default.MacAddress), 0, 6);
                    Settings.Default.Save();

                    // Closing the panel happens only after a successful save.
                    Settings.Default.ShowAddIP = false;
                }
            }
        }

        /// <summary>
        /// Sends a wake packet to the stored MAC address; "0" or a blank value skips it, and bad
        /// base64 is caught and reported as "WakeOnLan".
        /// </summary>
        private static void Wake(object obj)
        {
            try
            {
                if (Settings.Default.MacAddress == "0") return;

                if (!string.IsNullOrWhiteSpace(Settings.Default.MacAddress))
                {
                    OptionsPageViewModel.WakeOnLan(Convert.FromBase64String(Settings.Default.MacAddress));
                }
            }
            catch (Exception ex)
            {
                Error.NewError("WakeOnLan", ex);
            }
        }

        /// <summary>
        /// Restores a minimized main window and brings it to the front.
        /// </summary>
        private static void Show(object obj)
        {
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                Application.Current.MainWindow.WindowState = WindowState.Normal;

            Settings.Default.ShowInTaskbar = true; // force to add taskbaricon if its hidden
            // Setting Topmost true then false raises the window above others without leaving it
            // always on top.
            Application.Current.MainWindow.Topmost = true;
            Application.Current.MainWindow.Topmost = false;
        }

        /// <summary>
        /// Shuts down directly, without the TimerStop call CloseWindow makes.
        /// </summary>
        private static void Exit(object obj)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Export, Import, ScanGames and CategoryKeyDown start work with Task.Run off the UI thread
        /// and return at once; the task is not awaited.
        /// </summary>
        private static void Export(object obj)
        {
            Task.Run(() => OptionsPageViewModel.ExportJson());
        }

        private static void Import(object obj)
        {
            Task.Run(() => OptionsPageViewModel.ImportJson());
        }

        /// <summary>
        /// Applies the chosen game's status to Twitch, then reloads the dashboard values only when
        /// the dashboard page is shown.
        /// </summary>
        private static async void Select(object SearchGamesItem)
        {
            // The cast runs before the null check; null casts fine, but another type throws
            // InvalidCastException.
            var uGame = (UserGames)SearchGamesItem;

            if (!MainWindowViewModel.InternetCheck.IsConnected) return;

            if (SearchGamesItem == null) return;

            await MainWindowViewModel.SelectStatus(uGame);

            if ((GetMainWindow.MainFrame.Content as Page).Title == "DashboardPage")
                await DashboardPageViewModel.GetChannelPropertys();
        }

        private static void CategoryKeyDown(object obj)
        {
            Task.Run(async () => await AddGameViewModel.KeyDownCategoryEvent((string) obj));
        }

        /// <summary>
        /// Keeps the window at least its minimum height and switches the dashboard's recent-games
        /// size between "auto" when maximized and "209" otherwise.
        /// </summary>
        private static void SizeChanged(object obj)
        {
            // Height is reset to 670 when the actual height drops below MinHeight.
            if (GetMainWindow.ActualHeight < GetMainWindow.MinHeight)
                GetMainWindow.Height = 670;

            if (DashboardPageViewModel.Instance == null) return;

            if (Application.Current.MainWindow.WindowState == WindowState.Maximized)
                DashboardPageViewModel.Instance.RecentGamesCollectionSize = "auto";
            else
                DashboardPageViewModel.Instance.RecentGamesCollectionSize = "209";
        }

        private static void ScanGames(object owner)
        {
            Task.Run(() => MainWindowViewModel.GetFilesAddNewItem());
        }

        /// <summary>
        /// Handles three item kinds: a PromotionModel opens its link and counts the click, a string
        /// opens the promo page, and a UserGames opens the promo or edit page. Other types do
        /// nothing.
        /// </summary>
        private static async void OpenEditPage(object SearchGamesItem)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if (SearchGamesItem == null) return;

            var Page = GetMainWindow.MainFrame.Content as Page;

            if (SearchGamesItem is PromotionModel)
            {
                try
                {
                    if (!MainWindowViewModel.InternetCheck.IsConnected) return;

                    var promoitem = (PromotionModel)SearchGamesItem;
                    // The link opens before the count is updated, so it opens even if counting
                    // fails.
                    Process.Start("explorer", promoitem.Url);

                    var api = App.Services.GetRequiredService<IApiClient>();

                    // The current click count is read first; a null or empty reply skips the count
                    // update.
                    var promotionItems = await api.GetLastClickCountAsync<ObservableCollection<PromotionModel>>(promoitem.ID, "clicks");

                    if (promotionItems == null)
                        return;

                    if (promotionItems.Count == 0)
                        return;

                    // CountUpAsync gets the item's ID and the count just read, from the first
                    // returned entry.
                    await api.CountUpAsync(promoitem.ID, promotionItems[0].Clicks, "count");
                }
                catch (Exception ex)
                {
                    Error.NewError(CurrentMethod.GetCurrentMethod(), ex);
                }
            }
            else if (SearchGamesItem is string)
            {
                GetMainWindow.MainFrame.Navigate(new PromoPage());
            }
            else if (SearchGamesItem is UserGames)
            {
                var editItem = (UserGames)SearchGamesItem;

                // Promo games open the promo page; others open the edit page unless it is already
                // shown.
                if (editItem.promo)
                    GetMainWindow.MainFrame.Navigate(new PromoPage());

                else if (Page.Title != "EditPage")
                    GetMainWindow.MainFrame.Navigate(new EditPage(editItem));
            }
        }

        private static void OpenAddGamePage(object owner)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "AddGamePage")
                GetMainWindow.MainFrame.Navigate(new AddGamePage(""));
        }

        private static void OpenGamesPage(object owner)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "MainPage")
            {
                MainWindowViewModel.Instance.LastPage = "MainPage";
                GetMainWindow.MainFrame.Navigate(new MainPage());
            }
        }

        private static void OpenOptionsPage(object x)
        {
            if (MainWindowViewModel.Instance.ShowWelcomeMsgAgain) return;

            if ((GetMainWindow.MainFrame.Content as Page).Title != "OptionsPage")
                GetMainWindow.MainFrame.Navigate(new OptionsPage());
        }

        /// <summary>
        /// Saves the edited game, waiting for it, then returns to the dashboard or games page
        /// according to LastPage.
        /// </summary>
        private static async void SaveGame(object x)
        {
            await EditPageViewModel.SaveGameByItem();

            if (MainWindowViewModel.Instance.LastPage == "DashboardPage")
                GetMainWindow.MainFrame.Navigate(new DashboardPage());
            else
                GetMainWindow.MainFrame.Navigate(new MainPage());
        }

        private static void Refresh(object x)
        {
            AddGameViewModel.GetProcessList();
        }

        public static bool InternetConnected(object x)
        {
            return MainWindowViewModel.InternetCheck.IsConnected;
        }

        /// <summary>
        /// When the game is not already known, the games page is shown before the add runs; errors
        /// go to Error.NewError.
        /// </summary>
        private static async void AddGame(object x)
        {
            try
            {
                if (!AddGameViewModel.GameExist)
                    GetMainWindow.MainFrame.Navigate(new MainPage());

                await AddGameViewModel.AddGameToCollection();
            }
            catch (Exception ex)
            {
                Error.NewError(CurrentMethod.GetCurrentMethod(), ex);
            }
        }

        private static void SearchGame(object owner)
        {
        }

        /// <summary>
        /// Minimizes; with minimize-to-tray on, also removes the taskbar entry, which Show puts
        /// back.
        /// </summary>
        private static void MinimizeWindow(object window)
        {
            MyWindowState.MinimizeWindow();

            if (Settings.Default.MinimizeToTray)
                Settings.Default.ShowInTaskbar = false;
        }

        public static void MaximizeWindow(object window)
        {
            MyWindowState.MaximizeWindow();
        }

        /// <summary>
        /// Stops the options timers before shutting down, unlike Exit.
        /// </summary>
        private static void CloseWindow(object window)
        {
            OptionsPageViewModel.TimerStop();
            Application.Current.Shutdown();
        }

        private static void CopyCollection(object x)
        {
            AddGameViewModel.SetCollection();
        }

        /// <summary>
        /// Each property wraps one static handler; the optional second argument is the can-execute
        /// predicate that enables or disables the bound control.
        /// </summary>
        public RelayCommand ClosingCommand { get; set; } = new RelayCommand(Closing);


        public RelayCommand RateThisAppCommand { get; set; } = new RelayCommand(RateThisApp);

        public RelayCommand RetryInternetCommand { get; set; } = new RelayCommand(RetryInternet);

        public RelayCommand UpdateAvailableCommand { get; set; } = new RelayCommand(UpdateAvailable);

        /// <summary>
        /// Scanning is allowed only when OptionsPageViewModel.CanScanGames returns true.
        /// </summary>
        public RelayCommand ScanGamesCommand { get; set; } = new RelayCommand(ScanGames, OptionsPageViewModel.CanScanGames);

        public RelayCommand AddGameWindowCommand { get; set; } = new RelayCommand(OpenAddGamePage);

        public RelayCommand GamesWindowCommand { get; set; } = new RelayCommand(OpenGamesPage);

        public RelayCommand EditPageCommand { get; set; } = new RelayCommand(OpenEditPage);

        /// <summary>
        /// Enabled only for a non-blank channel name, through CanHost.
        /// </summary>
        public RelayCommand StartHostingCommand { get; set; } = new RelayCommand(StartHosting, CanHost);

        public RelayCommand UpdateDashboardCommmand { get; set; } = new RelayCommand(UpdateDashboard);

        public RelayCommand DashboardPageCommand { get; set; } = new RelayCommand(OpenDashboardPage);

        public RelayCommand OpenStreamUrlCommand { get; set; } = new RelayCommand(OpenStreamUrl);

        public RelayCommand DashboardAdvertisingCommand { get; set; } = new RelayCommand(DashboardAdvertising);

        public RelayCommand HidePropertyCommand { get; set; } = new RelayCommand(HideProperty);

        public RelayCommand HelpPageCommand { get; set; } = new RelayCommand(OpenHelpPage);

        public RelayCommand RefreshCommand { get; set; } = new RelayCommand(Refresh);

        /// <summary>
        /// Tied to _CanLogin, so it stays disabled while a login is running or while offline.
        /// </summary>
        public RelayCommand LoginCommand { get; set; } = new RelayCommand(Login, _CanLogin);

        public RelayCommand AddGameCommand { get; set; } = new RelayCommand(AddGame, AddGameViewModel.CanExecuteAddGameButton);

        public RelayCommand RemoveGameCommand { get; set; } = new RelayCommand(RemoveGame);

        public RelayCommand SearchGameCommand { get; set; } = new RelayCommand(SearchGame);

        public RelayCommand MinimizeCommand { get; set; } = new RelayCommand(MinimizeWindow);
        
        public RelayCommand MaximizeCommand { get; set; } = new RelayCommand(MaximizeWindow);

        public RelayCommand CloseCommand { get; set; } = new RelayCommand(CloseWindow);

        public RelayCommand SaveGameCommand { get; set; } = new RelayCommand(SaveGame, EditPageViewModel.CanSaveGame);

        public RelayCommand OptionsCommand { get; set; } = new RelayCommand(OpenOptionsPage);

        public RelayCommand CopyCollectionCommand { get; set; } = new RelayCommand(CopyCollection);

        public RelayCommand SizeChangedCommand { get; set; } = new RelayCommand(SizeChanged);

        public RelayCommand CategoryKeyDownCommand { get; set; } = new RelayCommand(CategoryKeyDown);

        public RelayCommand SaveIntervalCommand { get; set; } = new RelayCommand(SaveInterval);

        public RelayCommand SelectCommand { get; set; } = new RelayCommand(Select);


        public RelayCommand ExportCommand { get; set; } = new RelayCommand(Export);

        public RelayCommand ImportCommand { get; set; } = new RelayCommand(Import);

        public RelayCommand ExitCommand { get; set; } = new RelayCommand(Exit);

        public RelayCommand ShowCommand { get; set; } = new RelayCommand(Show);

        /// <summary>
        /// Enabled only when OptionsPageViewModel.CanWakeExecute returns true.
        /// </summary>
        public RelayCommand WakeCommand { get; set; } = new RelayCommand(Wake, OptionsPageViewModel.CanWakeExecute);

        public RelayCommand SaveIPCommand { get; set; } = new RelayCommand(SaveIP);

        public RelayCommand AddIPCommand { get; set; } = new RelayCommand(AddIP);

        public RelayCommand ClientCheckBoxCommand { get; set; } = new RelayCommand(ClientCheckBox);

        public RelayCommand RemoveTitleCommand { get; set; } = new RelayCommand(RemoveTitle);

        public RelayCommand SelectedTitleCommand { get; set; } = new RelayCommand(SelectedTitle);

        public RelayCommand TitleListViewSelectionChangedCommand { get; set; } = new RelayCommand(TitleListViewSelectionChanged);

        public RelayCommand SendMessageCommand { get; set; } = new RelayCommand(SendMessage);

        /// <summary>
        /// InternetConnected is the gate, so new games can be removed only while online.
        /// </summary>
        public RelayCommand RemoveNewGameCommand { get; set; } = new RelayCommand(RemoveNewGame, InternetConnected);

        public RelayCommand RunAtStartUpCommand { get; set; } = new RelayCommand(RunAtStartUp);

        public RelayCommand AboutPageCommand { get; set; } = new RelayCommand(AboutPageFunction);

        public RelayCommand ObsPageCommand { get; set; } = new RelayCommand(ObsPageFunction);
        public RelayCommand HudPageCommand { get; set; } = new RelayCommand(HudPageFunction);
        /// <summary>
        /// The OBS commands all resolve IObsService from App.Services when run and report errors
        /// through Error.NewError.
        /// </summary>
        public RelayCommand ObsConnectCommand    { get; set; } = new RelayCommand(ObsConnect);
        public RelayCommand ObsDisconnectCommand { get; set; } = new RelayCommand(ObsDisconnect);
        public RelayCommand ObsToggleStreamCommand { get; set; } = new RelayCommand(ObsToggleStream);
        public RelayCommand ObsToggleRecordCommand { get; set; } = new RelayCommand(ObsToggleRecord);
        public RelayCommand ObsRefreshCommand    { get; set; } = new RelayCommand(ObsRefresh);

        public RelayCommand AboutLinksCommand { get; set; } = new RelayCommand(AboutLink);

        public RelayCommand  TagKeyDownCommand { get; set; } = new RelayCommand(TagKeyDown);

        public RelayCommand DisableGameCommand { get; set; } = new RelayCommand(DisableGame);

        public RelayCommand NewGameCommand { get; set; } = new RelayCommand(NewGame);

        public RelayCommand CloseWelcomeMsgCommand { get; set; } = new RelayCommand(CloseWelcomeMsg);

        public RelayCommand AddFolderPathCommand { get; set; } = new RelayCommand(AddFolderPath);

        public RelayCommand RemoveFolderPathCommand { get; set; } = new RelayCommand(RemoveFolder);

        public RelayCommand RemoveApplicationVisibiltyCommand { get; set; } = new RelayCommand(RemoveApplicationVisibilty);

        public RelayCommand TestCommand { get; set; } = new RelayCommand(Test);

        public RelayCommand RunCommercialCommand { get; set; } = new RelayCommand(RunCommercial);

        public RelayCommand ChangeUserCommand { get; set; } = new RelayCommand(ChangeUser);

        public RelayCommand LiveStreamCommand { get; set; } = new RelayCommand(LiveStream);

        public RelayCommand CommunityPageCommand { get; set; } = new RelayCommand(CommunityPage);
    }
}
