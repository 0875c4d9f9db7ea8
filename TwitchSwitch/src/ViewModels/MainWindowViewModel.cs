/*
 * Acts as the application's main view model and central coordinator. The constructor creates the
 * logger, data folders, Twitch API client, timers, internet check and OAuth flow, then loads the
 * saved games and titles. Timers drive most of the work: every 5 s the focused process is matched
 * against known games, every second a category switch is weighed against a 30 s debounce, and a
 * status timer polls the Twitch account and reports online usage. Nearly all state is static and
 * reached through Instance, so one instance must exist before any static member runs. Connectivity
 * events load options and the games list, OAuth token events persist tokens and restart polling,
 * and folder scans fill the executable list and add newly found games to the saved library.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenmeLix.Reflection;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Twitch_Switch.Commands;
using Twitch_Switch.Helper;
using Twitch_Switch.Models;
using Twitch_Switch.Promotions;
using Twitch_Switch.Twitch;
using Twitch_Switch.TokenGenerator;
using Twitch_Switch.Views;
using TwitchHelix;
using TwitchLib.Api.Core.Exceptions;
using TwitchLib.Api.Helix.Models.Channels.GetChannelInformation;
using TwitchLib.Api.Helix.Models.Soundtrack.GetCurrentTrack;
using TwitchLib.Api.Helix.Models.Streams.GetStreams;
using TwitchLib.Api.Helix.Models.Subscriptions;
using TwitchLib.Api.Helix.Models.Users.GetUsers;
using TwitchLib.Client.Interfaces;
using InternetPing;
using Newtonsoft.Json;
using System.Windows.Media.Animation;
using TwitchLib.Api;
using Twitch_Switch.Internet;
using Twitch_Switch.Remote;
using ClientID = Twitch_Switch.Models.ClientID;

namespace Twitch_Switch.ViewModels
{
    public partial class MainWindowViewModel : BaseViewModel
    {

        #region Fields

        /// <summary>
        /// Backing values for OuterMarginSize and WindowRadius; both getters report 0 instead while
        /// the main window is maximized.
        /// </summary>
        private int _OuterMarginSize;
        private int _WindowRadius;

        #endregion Fields

        /// <summary>
        /// Window size limits and title bar height; the StateChanged handler set up in the
        /// constructor re-notifies the minimum sizes so bindings read them again.
        /// </summary>
        public double WindowMinimumWidth { get; set; } = 1010;
        public double WindowMinimumHeight { get; set; } = 670;
        public int TitleHeight { get; set; } = 35;
        public Thickness InnerContentPadding { get; set; } = new Thickness(10);

        /// <summary>
        /// Each [ObservableProperty] field gets a generated property with change notification from
        /// the MVVM toolkit; the generated change hook for isStreamLive is OnIsStreamLiveChanged
        /// further down.
        /// </summary>
        [ObservableProperty] bool badLogin;
        /// <summary>
        /// Stays "nolocation" until GetLocation finds a culture with a non-empty name.
        /// </summary>
        [ObservableProperty] string location = "nolocation";
        [ObservableProperty] int userId;
        [ObservableProperty] int userOnline;
        [ObservableProperty] bool isConnected;
        [ObservableProperty] bool showRetry;
        [ObservableProperty] bool showUpdate;
        [ObservableProperty] string lastPage;
        [ObservableProperty] bool dashboardVisible;
        [ObservableProperty] string time;
        [ObservableProperty] string productName;
        [ObservableProperty] string process;
        [ObservableProperty] string applicationFoundContent;
        [ObservableProperty] string title;
        [ObservableProperty] string status;
        [ObservableProperty] string userName;
        [ObservableProperty] bool isStreamLive;
        [ObservableProperty] bool scanActive;
        [ObservableProperty] string scanPurpose;

        /// <summary>
        /// Cached copy of the saved setting; the ShowWelcomeMsgAgain getter refreshes it from
        /// settings on every read.
        /// </summary>
        private bool _showWelcomeMsgAgain = Properties.Settings.Default.ShowWelcomeMsgAgain;

        /// <summary>
        /// Built once from the entry assembly; AddOnlineUser and LoadOptions take the first five
        /// characters of its Version.
        /// </summary>
        public static AssemblyInfo AssemblyInfo { get; set; } = new(Assembly.GetEntryAssembly());
        public event ProcessEventHandler? NewProcess;
        /// <summary>
        /// Raised by the IsNewGame setter whenever it receives true; the constructor subscribes
        /// MainWindowModel_NewProcess to it.
        /// </summary>
        protected virtual void OnNewProcess()
        {
            NewProcess?.Invoke(this, EventArgs.Empty);
        }
        public delegate void ProcessEventHandler(object sender, EventArgs e);
        bool isNewGame;
        public event Action PanelClosed;
        /// <summary>
        /// Raised by the ShowWelcomeMsgAgain setter; MainWindowModel_PanelClosed then loads scan
        /// locations and the file list.
        /// </summary>
        protected virtual void OnPanelClosed()
        {
            PanelClosed?.Invoke();
        }
        

        /// <summary>
        /// NewGamesCollection
        /// </summary>
        public static string JsonNewGamesCollection = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch\\Database\\NewGames.json";
        /// <summary>
        /// UserGamesCollection
        /// </summary>
        public static string JsonUserGamesCollection = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch\\Database\\UserGames.json";
        /// <summary>
        /// UserTitleCollection
        /// </summary>
        public static string JsonUserTitleCollection = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch\\Database\\UserTitle.json";
        /// <summary>
        /// ScanLocationsCollection
        /// </summary>
        public static string JsonScanLocationsCollection = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch\\Database\\ScanLocations.json";
        /// <summary>
        /// Database Path
        /// </summary>
        public static string DatabasePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch\\Database\\";
        /// <summary>
        /// App Folder
        /// </summary>
        public static string AppFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Twitch_Switch";
        public static ITwitchClient TwitchClient { get; set; }
        /// <summary>
        /// Known game matched to the focused executable by GetProcessByName, or null when none
        /// matched; HandleNewProcess and SetPopularity read it.
        /// </summary>
        public static BaseGamesModel BaseGamesItem { get; set; }
        /// <summary>
        /// True while the main window is maximized.
        /// </summary>
        public bool Borderless => GetMainWindow.WindowState == WindowState.Maximized;
        public int ResizeBorder => Borderless ? 0 : 0;
        public Thickness ResizeBorderThickness => new Thickness(ResizeBorder + OuterMarginSize);
        /// <summary>
        /// Margin around the window content, forced to 0 while maximized; the setter stores the
        /// value used otherwise.
        /// </summary>
        public int OuterMarginSize
        {
            // If it is maximized or not
            get => GetMainWindow.WindowState == WindowState.Maximized ? 0 : _OuterMarginSize;
            set => _OuterMarginSize = value;
        }

        public Thickness OuterMarginSizeThickness => new Thickness(OuterMarginSize);

        /// <summary>
        /// Corner radius follows the same rule: 0 when maximized, else the stored value;
        /// WindowCornerRadius wraps it for binding.
        /// </summary>
        public int WindowRadius
        {
            get => GetMainWindow.WindowState == WindowState.Maximized ? 0 : _WindowRadius;
            set => _WindowRadius = value;
        }
        /// <summary>
        /// Every timer created by the SetXTimer methods is registered here so StopAllTimer can stop
        /// them together.
        /// </summary>
        private static List<System.Timers.Timer> TimerList = new List<System.Timers.Timer>();
        /// <summary>
        /// Base tick in ms; the status timer starts at twice this, 2000 ms, until GetStatus sets
        /// its real interval.
        /// </summary>
        private static int _statusTimerInterval = 1000;
        /// <summary>
        /// Logged-in poll interval in ms, set by GetStatus from settings; TwitchStatusTimer_Elapsed
        /// compares the timer's Interval with it to tell whether a token was seen.
        /// </summary>
        private static double _twitchStatusInterval = 60000;
        /// <summary>
        /// One shared client, reused by every GetGamesCollection call.
        /// </summary>
        private static readonly HttpClient _gamesHttp = new HttpClient();

        public CornerRadius WindowCornerRadius => new CornerRadius(WindowRadius);
        public GridLength TitleHeightGridLength => new GridLength(TitleHeight + ResizeBorder);

        /// <summary>
        /// First open MainWindow, or null if none is open.
        /// </summary>
        public static MainWindow GetMainWindow => Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        /// <summary>
        /// Set at the start of the constructor; the static methods write UI state through it, so
        /// they depend on an instance having been created.
        /// </summary>
        public static MainWindowViewModel Instance { get; private set; }

        public bool IsNewGame
        {
            get { return this.isNewGame; }
            set
            {
                // NewProcess fires on every assignment of true, even when the value is already
                // true, because this test comes before the equality check; each time
                // HandleNewProcess flags an unknown app, the 7 s check in
                // MainWindowModel_NewProcess starts again.
                if (value)
                {
                    OnNewProcess();
                }
                if (this.isNewGame == value)
                    return;
                this.isNewGame = value;
                Notify("IsNewGame");
            }
        }

        public bool ShowWelcomeMsgAgain
        {
            get
            {
                // Re-read from settings on each access, so a value saved elsewhere is seen here.
                return _showWelcomeMsgAgain = Properties.Settings.Default.ShowWelcomeMsgAgain;
            }
            set
            {
                // Raising PanelClosed first starts the scan-location load before the new value is
                // saved.
                OnPanelClosed();

                _showWelcomeMsgAgain = Properties.Settings.Default.ShowWelcomeMsgAgain = value;
                Properties.Settings.Default.Save();

            }
        }
        /// <summary>
        /// Path of the executable the new-games scan is examining, updated for each file it visits.
        /// </summary>
        public static string ScanFolderPath { get; set; }
        public static int ScanCount { get; set; }

        public static TwitchHelixApi TwitchHelixApi { get; private set; }
        public static InternetPing.InternetPing InternetCheck { get; set; }

        public ApplicationPage CurrentPage { get; set; }
        /// <summary>
        /// Executables found under the scan locations by GetFiles; HandleNewProcess matches unknown
        /// foreground processes against it.
        /// </summary>
        public static ObservableCollection<FileModel> FileCollection { get; set; }
        public static ObservableCollection<string> UserTitleCollection { get; set; }
        /// <summary>
        /// Popularity given to the next game added automatically; SetNewGame and GetFilesAddNewItem
        /// advance it.
        /// </summary>
        static int popcounter = 1;
        /// <summary>
        /// False while a folder scan runs; GetFiles and GetFilesAddNewItem clear it at the start
        /// and set it again at the end.
        /// </summary>
        public static bool RemoveEnable { get; set; } = true;
        public CommandsViewModel CommandModel { get; set; } = new CommandsViewModel();
        /// <summary>
        /// Timers created once by the SetXTimer methods; Elapsed handlers of System.Timers.Timer
        /// run on thread-pool threads, not on the UI thread.
        /// </summary>
        public static System.Timers.Timer PromoTimer;
        public static System.Timers.Timer TwitchStatusTimer;
        public static System.Timers.Timer ProccessTimer;
        public static System.Timers.Timer RunCommercialTimer;
        public static System.Timers.Timer CategorySwitchTimer;
        /// <summary>
        /// How long, in seconds, the same non-active game must stay in the foreground before
        /// CategorySwitchTimer_Elapsed switches the channel category.
        /// </summary>
        private const int CategorySwitchDelaySeconds = 30;
        /// <summary>
        /// Game waiting out the switch delay, with the UTC time it was first seen; reset to null
        /// whenever the foreground game is unknown, already active, or has been switched to.
        /// </summary>
        private static UserGames _pendingGame;
        private static DateTime _pendingSince;
        /// <summary>
        /// Until this UTC time category switching is paused; it starts at DateTime.MinValue, so no
        /// pause applies before the first rate limit.
        /// </summary>
        private static DateTime _rateLimitedUntil;
        private const int RateLimitCooldownSeconds = 60;
        /// <summary>
        /// Exe name of the focused process, for example "game.exe", or ".exe" when no active
        /// process is found; the process and timer handlers overwrite it.
        /// </summary>
        private static string ProcessName;

        public TwitchSwitchOptionsModel TwitchSwitchOptionsModel { get; set; } = new TwitchSwitchOptionsModel();
        public ObservableCollection<TwitchSwitchOptionsModel> OptionsCollection { get; set; } = new ObservableCollection<TwitchSwitchOptionsModel>();

        /// <summary>
        /// Wires up services, timers and event handlers in order; any exception other than
        /// WebException is logged and construction ends with whatever was set up so far.
        /// </summary>
        public MainWindowViewModel()
        {
            try
            {
                // Instance is set first because later steps, such as the welcome-setting check and
                // GetLocation, go through it.
                Instance = this;
                // The logger is created, with AppFolder, before the first Log call.
                new Logger(AppFolder);
                Logger.Log("Application init...");
                /// Check if the AppDirectory exist
                if (!Directory.Exists(AppFolder))
                    Directory.CreateDirectory(AppFolder);

                /// Check if the Database Directory exist
                if (!Directory.Exists(DatabasePath))
                    Directory.CreateDirectory(DatabasePath);

                // With the start-in-tray setting on, the window starts minimized.
                if (Properties.Settings.Default.StartMinimizeTray)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Minimized;
                }
                // Prefers the API service registered in App.Services; without one a TwitchHelixApi
                // is built directly from the saved token and client id. Either way Log and Error
                // are hooked, and initialization runs in the background only when a token is
                // saved, with any failure logged.
                var twitchApiService = App.Services?.GetService<ITwitchApiService>();
                if (twitchApiService is not null)
                {
                    TwitchHelixApi   = twitchApiService.Helix;
                    twitchApiService.Log   += TwitchHelixApi_Log;
                    twitchApiService.Error += TwitchHelixApi_Error;

                    if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                        _ = Task.Run(async () => { try { await twitchApiService.InitAsync(); } catch (Exception ex) { Error.NewError("TwitchApiService.InitAsync", ex); } });
                }
                else
                {
                    TwitchHelixApi = new TwitchHelixApi(new TwitchAPI(), Properties.Settings.Default.AccessToken, ClientID.ID);
                    TwitchHelixApi.Log   += TwitchHelixApi_Log;
                    TwitchHelixApi.Error += TwitchHelixApi_Error;

                    if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                        _ = Task.Run(async () => { try { await TwitchHelixApi.InitAsync(); } catch (Exception ex) { Error.NewError("TwitchHelixApi.InitAsync", ex); } });
                }
                // Timers are created before the internet-check handlers are attached, because
                // those handlers start and stop TwitchStatusTimer. The status timer is created
                // stopped; the others start at once.
                SetPromoTimer();
                SetStatusTimer();
                SetProccessTimer();
                SetCommercialTimer();
                SetCategorySwitchTimer();

                // Uses the ping object of the registered internet service when there is one, else
                // a new ping against the Twitch site.
                var internetService = App.Services?.GetService<IInternetService>();
                if (internetService is not null)
                    InternetCheck = ((InternetService)internetService).RawPing;
                else
                    InternetCheck = new InternetPing.InternetPing("www.twitch.tv");
                InternetCheck.Internet += InternetPing_Internet;
                InternetCheck.Retry    += InternetCheck_Retry;

                NewProcess += MainWindowModel_NewProcess;
                PanelClosed += MainWindowModel_PanelClosed;

                // Hooks the token handler and error event, then hands the saved access and refresh
                // tokens to the OAuth generator.
                CreateOAuthFlow();

                AddGameViewModel.LoadNewGamesCollection();

                // Deferred to Loaded priority so the main window exists; the margin and radius
                // values depend on WindowState, so StateChanged re-raises their notifications for
                // the bindings.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var window = GetMainWindow;
                    if (window == null)
                        return;

                    window.StateChanged += (sender, e) =>
                    {
                        Notify(nameof(ResizeBorderThickness));
                        Notify(nameof(OuterMarginSize));
                        Notify(nameof(OuterMarginSizeThickness));
                        Notify(nameof(WindowRadius));
                        Notify(nameof(WindowCornerRadius));

                        Notify(nameof(WindowMinimumWidth));
                        Notify(nameof(WindowMinimumHeight));
                    };

                    // Attaches the resize helper to the window.
                    new WindowResizer(window);
                }), DispatcherPriority.Loaded);
                
                // Scan locations load at startup only when the welcome panel is not going to show;
                // otherwise setting ShowWelcomeMsgAgain when the panel closes triggers the same
                // load.
                if (!Instance.ShowWelcomeMsgAgain)
                    LoadScanLocationsTask = Task.Run(() =>
                    {
                        
                        OptionsPageViewModel.LoadScanLocations();
                        LoadFilePath();
                    });

                // Saved games load first, because the title collection is built from them.
                MainPageViewModel.LoadUserGamesCollection();
                UserTitleCollection = LoadCollection.LoadTitleCollection(new ObservableCollection<string>(), MainPageViewModel.UserGamesCollection, JsonUserTitleCollection);
                GetLocation();
                Logger.Log("Application init done...");
            }
            catch (WebException) { InternetCheck.Start(); }
            catch (Exception ex)
            {
                Error.NewError("MainWindowViewModel CTOR", ex);
            }
        }

        /// <summary>
        /// Starts a 60 s pause: CategorySwitchTimer_Elapsed skips every tick until
        /// _rateLimitedUntil passes, and Status tells the user.
        /// </summary>
        private static void OnRateLimited(string source)
        {
            _rateLimitedUntil = DateTime.UtcNow.AddSeconds(RateLimitCooldownSeconds);
            Instance.Status = $"Twitch rate limit reached, try again in {RateLimitCooldownSeconds} seconds";
        }

        /// <summary>
        /// Only an exception of exactly the BadScopeException type, not a subclass, clears the
        /// login; all other errors are ignored here.
        /// </summary>
        private void TwitchHelixApi_Error(string obj, Exception e)
        {
            if (e.GetType() == typeof(TwitchLib.Api.Core.Exceptions.BadScopeException))
            {
                HandleBadLogin();
            }
        }

        /// <summary>
        /// Clearing both tokens sends every token check in this class down its logged-out path, and
        /// BadLogin marks the failed login for the UI.
        /// </summary>
        private static void HandleBadLogin()
        {
            Properties.Settings.Default.AccessToken = string.Empty;
            Properties.Settings.Default.RefreshToken = string.Empty;
            Properties.Settings.Default.Save();

            Instance.BadLogin = true;
            Instance.Status = "Not connected! Options => Login to connect with your twitch account";
            Logger.Log("HandleBadLogin: tokens cleared");
        }

        private void TwitchHelixApi_Log(string obj)
        {
        }

        /// <summary>
        /// Reports this user's channel to the backend and stores the returned online-user count.
        /// Without a token it only fetches the count; it also returns without reporting when the
        /// channel, user or category is missing. As async void, callers don't wait for it, and
        /// errors end in the catch below.
        /// </summary>
        public static async void AddOnlineUser()
        {
            // errorMsg is each call's own trail of breadcrumbs. If a later step throws, the catch
            // appends the whole trail to the error entry.
            List<string> errorMsg = new();
            try
            {
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                {
                    GetUserOnline();
                    return;
                }

                // Only the SHA-256 hash of the token goes into the trail, not the token itself.
                errorMsg.Add("Token: " +ComputeSha256Hash(Properties.Settings.Default.AccessToken) + " |");
                TwitchLib.Api.Helix.Models.Channels.GetChannelInformation.GetChannelInformationResponse? channel = await TwitchHelixApi.GetChannel();
                TwitchLib.Api.Helix.Models.Users.GetUsers.User? user = await TwitchHelixApi.GetUser();

                if (channel == default)
                    errorMsg.Add("GetChannel == default | ");
                if(user == default)
                    errorMsg.Add("GetUser == default | ");

                // Stops when either lookup failed or the channel list is empty, logging the trail
                // gathered so far.
                if (channel?.Data is null || channel.Data.Length == 0 || user == default)
                {
                    Logger.Log("AddOnlineUser skipped: " + string.Concat(errorMsg));
                    return;
                }
                ChannelInformation _channel = channel.Data[0];
                errorMsg.Add("Channel: " + _channel.BroadcasterName + " | ");
                errorMsg.Add("Title: " + _channel.Title + " | ");
                errorMsg.Add("Game: " + _channel.GameName + " | ");
                if (Instance.Location != null)
                    errorMsg.Add("Location: " + Instance.Location + " | ");
                else
                    errorMsg.Add("Location == default | ");

                // Skip if no category is set on the channel
                if (string.IsNullOrWhiteSpace(_channel.GameName))
                    return;

                // A default uptime of zero counts as not streaming, which turns the live-stream
                // flag below off.
                TimeSpan _uptime = await TwitchHelixApi.GetUptime();
                if (_uptime == default)
                    errorMsg.Add("GetUptime == default | ");
                errorMsg.Add("Uptime: " + _uptime.TotalSeconds + " | ");

                // Gate preview on both user opt-in and streaming state
                bool userWantsToShowLiveStream = Properties.Settings.Default.ShowLivestream && _uptime.TotalSeconds > 0;

                string _buildVersion = AssemblyInfo.Version.Substring(0, 5);
                errorMsg.Add("Build: " + _buildVersion + " | ");

                // Only upload stream preview when we're actually streaming
                string _preview = "https://static-cdn.jtvnw.net/ttv-static/404_preview-640x360.jpg";
                // The default is a fixed placeholder preview image; it is replaced only for a
                // running, opted-in stream for which a live-stream result comes back.
                if (userWantsToShowLiveStream)
                {
                    TwitchLib.Api.Helix.Models.Streams.GetStreams.Stream? _liveStream = await TwitchHelixApi.GetLiveStream();
                    if (_liveStream != default)
                    {
                        // The thumbnail URL carries a "-{width}x{height}" template; removing it
                        // requests the image without a size, and appending the current short time
                        // as a query value changes the URL as the clock moves, so an earlier
                        // cached image isn't reused.
                        _preview = _liveStream.ThumbnailUrl.Replace("-{width}x{height}", string.Empty) + "?cache-buster=" + DateTime.Now.ToShortTimeString();
                    }
                }
                errorMsg.Add("Preview: " + _preview + " | ");
                // Use centralized ApiClient for add/update calls
                var api = App.Services.GetRequiredService<IApiClient>();
                // Sends the channel details to the backend's "user" endpoint through the shared
                // API client; a null response leaves UserOnline unchanged.
                var response = await api.AddUserAsync<Twitch_Switch_Admin.Model.OnlineUserResponse>(new Twitch_Switch_Admin.Model.User()
                {
                    name = _channel.BroadcasterName,
                    location = Instance.Location,
                    status = userWantsToShowLiveStream, // honors user preference + actual stream state
                    version = _buildVersion,
                    category = _channel.GameName,
                    logo = user.ProfileImageUrl,
                    url = "https://www.twitch.tv/" + _channel.BroadcasterLogin,
                    uptime = _uptime.ToString(),
                    preview = _preview,
                    title = _channel.Title,
                }, "user");

                if (response == null)
                {
                    errorMsg.Add("response = default |");
                    return;
                }
                else
                    errorMsg.Add("UserCount: " + response.count);
                Instance.UserOnline = response.count;
            }
            catch (Exception ex)
            {
                // Joins the trail so the error entry shows how far the call got before it failed.
                string sMsg = string.Empty;
                foreach (string item in errorMsg)
                {
                    sMsg += item;
                }
                Error.NewError("AddOnlineUser " + sMsg, ex);
            }
        }
        /// <summary>
        /// Hex digest of a string: its UTF-8 bytes hashed with SHA-256, each of the 32 bytes
        /// written as two lowercase hex digits, giving 64 characters.
        /// </summary>
        static string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256   
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
        /// <summary>
        /// Fetches only the online-user count, used when no token is saved; it does nothing while
        /// offline and logs failures.
        /// </summary>
        public static async void GetUserOnline()
        {
            if (!InternetCheck.IsConnected)
                return;
            try
            {
                var api = App.Services.GetRequiredService<IApiClient>();
                Instance.UserOnline = await api.GetUserOnlineAsync("useronline");
            }
            catch (Exception ex)
            {
                Error.NewError("GetUserOnline", ex);
            }
        }

        /// <summary>
        /// Uses the current thread's culture name, such as "en-US"; the invariant culture has an
        /// empty name, which leaves Location unchanged.
        /// </summary>
        public static void GetLocation()
        {
            var location = Thread.CurrentThread.CurrentCulture;
            if (!string.IsNullOrWhiteSpace(location.Name))
                Instance.Location = location.Name;
        }
        /// <summary>
        /// Loads remote option values when online, then runs the silent update check and logs the
        /// version. As async void, the connect handler carries on without waiting for it.
        /// </summary>
        private async void LoadOptions()
        {
            if (!InternetCheck.IsConnected)
                return;

            try
            {
                OptionsCollection = await LoadCollection.LoadExternalCollection(OptionsCollection, ServerAddress.Backend("https://streamtool.example/api/options"));

                if (OptionsCollection != null)
                {
                    // Each item's values overwrite the same model, so with several items the last
                    // one wins.
                    foreach (TwitchSwitchOptionsModel item in OptionsCollection)
                    {
                        TwitchSwitchOptionsModel.FollowChannel = item.FollowChannel;
                        TwitchSwitchOptionsModel.WelcomeMessage = item.WelcomeMessage;
                        TwitchSwitchOptionsModel.ShowWelcomeMessage = item.ShowWelcomeMessage;
                        TwitchSwitchOptionsModel.SendChatMessage = item.SendChatMessage;
                    }
                }
                UpdateService.CheckSilent();
                Logger.Log("Assembly Version: " + AssemblyInfo.Version.Substring(0,5));
                Logger.Log("Options Loaded...");
            }
            catch (Exception ex)
            {
                Error.NewError(CurrentMethod.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Token generator from App.Services, set by CreateOAuthFlow during construction;
        /// RefreshToken calls it.
        /// </summary>
        public static TwitchTokenGenerator OAuth;
        /// <summary>
        /// Background load of scan locations and files, started from the constructor or from
        /// MainWindowModel_PanelClosed.
        /// </summary>
        public static Task LoadScanLocationsTask { get; set; }

        private void CreateOAuthFlow()
        {
            OAuth = App.Services.GetRequiredService<TwitchTokenGenerator>();
            // The handler is registered before Initialize receives the saved tokens.
            OAuth.SetNewTokenHandler(NewToken);
            OAuth.Error += OAuth_Error;
            OAuth.Initialize(Properties.Settings.Default.AccessToken, Properties.Settings.Default.RefreshToken);
        }

        /// <summary>
        /// Shows every OAuth error in Status; only the exact message "Accesstoken is null cancel"
        /// also clears the login.
        /// </summary>
        private void OAuth_Error(string error)
        {
            Logger.Log("OAuth Error: " + error);
            Instance.Status = "OAuth error: " + error;
            // Handle bad login
            if (error == "Accesstoken is null cancel")
            {
                HandleBadLogin();
            }
        }

        /// <summary>
        /// Handles a token from the OAuth flow. An empty token clears the login; otherwise the
        /// tokens are saved, the API re-initialized, polling started and the status and online
        /// report refreshed. CanLogin is set back to true on both paths, which lets RefreshToken
        /// run again.
        /// </summary>
        private async Task NewToken((AccessToken AccessToken, ValidateTokenResponse ValidateTokenResponse) result)
        {
            var token = result.AccessToken;
            if (token == default || string.IsNullOrWhiteSpace(token.Access_token))
            {
                HandleBadLogin();
                CommandsViewModel.CanLogin = true;
                return;
            }

            Properties.Settings.Default.AccessToken = token.Access_token;
            Properties.Settings.Default.RefreshToken = token.Refresh_token;
            Properties.Settings.Default.Save();

            // An init failure is logged but doesn't stop the timer start and status refresh below.
            try { await TwitchHelixApi.InitAsync(token.Access_token); }
            catch (Exception ex) { Error.NewError("TwitchHelixApi.InitAsync (NewToken)", ex); }
            TwitchStatusTimer.Start();
            // An empty title makes GetChannel show the channel's own title.
            await GetStatus(string.Empty).ConfigureAwait(true);
            CommandsViewModel.CanLogin = true;
            AddOnlineUser();
        }

        /// <summary>
        /// Shows or hides the retry control as the internet check reports.
        /// </summary>
        private void InternetCheck_Retry(bool obj)
        {
            Instance.ShowRetry = obj;
        }

        /// <summary>
        /// Reacts to connectivity changes. On connect the order matters: options, then the games
        /// list (fetched only when empty), then the process list, status and polling; if the games
        /// list is still null after the fetch the rest is skipped. On disconnect polling stops.
        /// </summary>
        private async void InternetPing_Internet(bool connected)
        {
            try
            {
                if (connected)
                {
                    // Not awaited, so options load alongside the steps below.
                    LoadOptions();

                    if (AddGameViewModel.ProcessCollection == null)
                        AddGameViewModel.ProcessCollection = new ObservableCollection<AddGame>();

                    if (AddGameViewModel.GamesCollection == null)
                        AddGameViewModel.GamesCollection = new ObservableCollection<BaseGamesModel>();

                    // The fetch runs on a worker thread; GetGamesCollection returns null on
                    // failure, which the check below catches.
                    if (AddGameViewModel.GamesCollection.Count == 0)
                        await Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await Task.Run(async () =>
                            {
                                var _gamesCollection = await GetGamesCollection("InternetPing_Internet");
                                AddGameViewModel.GamesCollection = _gamesCollection;
                                return _gamesCollection;
                            });
                        });
                    
                    if (AddGameViewModel.GamesCollection == null)
                        return;

                    await Task.Run(() => { AddGameViewModel.GetProcessList(); });

                    await GetStatus(string.Empty);

                    // Polling starts only for a logged-in API; a logged-out user gets one status
                    // message from GetStatus above.
                    if (TwitchHelixApi.LoggedIn)
                        TwitchStatusTimer.Start();
                    AddOnlineUser();
                }
                else
                {
                    Instance.Status = "No Internet Connection....";
                    TwitchStatusTimer.Stop();
                }
            }
            catch (BadParameterException ex)
            {
                // A bad-parameter error falls back to loading the user name again.
                Error.NewError("InternetPing_Internet BadParameterException", ex);
                await GetUserNameAsync();
            }
            catch (Exception ex)
            {
                Error.NewError("InternetPing_Internet", ex);
                Instance.Status = "Something went rong with twitch plz try again later error 400";
            }
        }



        /// <summary>
        /// Runs when the welcome-panel setting is changed; loads scan locations and then the file
        /// list in the background.
        /// </summary>
        private void MainWindowModel_PanelClosed()
        {
            LoadScanLocationsTask = Task.Run(() =>
            {
                OptionsPageViewModel.LoadScanLocations();
                LoadFilePath();
            });
        }

        /// <summary>
        /// Waits 7 s after a new app is flagged; if the focused exe has changed since (Process no
        /// longer equals ProcessName, which the timers keep refreshing), the banner is cleared.
        /// </summary>
        private async void MainWindowModel_NewProcess(object sender, EventArgs e)
        {
            await Task.Delay(7000);
            if (Instance.Process != ProcessName)
            {
                Instance.IsNewGame = false;
                Instance.ProductName = string.Empty;
            }
        }

        /// <summary>
        /// Stores the scan result; GetFiles returns the same FileCollection it adds to.
        /// </summary>
        public static void LoadFilePath()
        {
            FileCollection = GetFiles();
        }

        /// <summary>
        /// With no saved token, shows the logged-out message and polls every 5 s; otherwise sets
        /// the poll interval and, when online, loads user, live state and channel. Each known
        /// Twitch error sets its own status text; any other error goes back to the logged-out
        /// message and the 5 s poll.
        /// </summary>
        public async Task GetStatus(string title)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                {
                    Instance.Status = "Not connected! Options => Login to connect with your twitch account";
                    // With no token the timer retries every 5 s, so a login done in Options is
                    // picked up quickly. Once a token exists, the next call sets the slower poll
                    // (the saved interval, else 60 s).
                    TwitchStatusTimer.Interval = 5000;
                    return;
                }
                // The Options page saves the interval in seconds; with none saved it stays 60 s.
                _twitchStatusInterval = int.TryParse(Properties.Settings.Default.StatusUpdateInterval, out var seconds) && seconds > 0 ? seconds * 1000 : 60000;
                // For example a saved "30" gives 30000 ms; "0", empty or non-numeric text gives
                // 60000.
                TwitchStatusTimer.Interval = _twitchStatusInterval;
                // Offline, the interval is still updated, so TwitchStatusTimer_Elapsed treats the
                // user as logged in.
                if (!InternetCheck.IsConnected)
                    return;
                await SetStatus(title);
            }
            catch (WebException) { InternetCheck.Start(); Instance.Status = "No internet connection"; }
            catch (BadTokenException)
            {
                // A bad token clears the shown user name.
                Instance.UserName = string.Empty;
                Instance.Status = "Bad Token";
            }
            catch (BadScopeException)
            {
                Instance.Status = "Bad Scope";
            }
            catch (Exception)
            {
                TwitchStatusTimer.Interval = 5000;
                Instance.Status = "Not connected! Options => Login to connect with your twitch account";
            }
        }

        /// <summary>
        /// Order: user name (which may refresh the token), live flag, then channel; when no channel
        /// comes back, the partner check that enables commercials is skipped.
        /// </summary>
        public async Task SetStatus(string title)
        {
            await GetUserNameAsync();
            Instance.IsStreamLive = await TwitchHelixApi.StreamLive().ConfigureAwait(true);
            if (await GetChannel(title) == null)
                return;
            if (OptionsPageViewModel.OptionsModel == null)
                OptionsPageViewModel.OptionsModel = new OptionsModel();
            OptionsPageViewModel.OptionsModel.IsCommercialEnabled = await TwitchHelixApi.IsPartnerAffiliate().ConfigureAwait(true);
        }

        /// <summary>
        /// Loads the Twitch display name and login and shows the dashboard. With retry set and
        /// ValidateToken returning true, it refreshes the token and calls itself once with retry
        /// false, so the recursion ends after one round.
        /// </summary>
        public async Task GetUserNameAsync(bool retry = true)
        {
            try
            {
                if (!InternetCheck.IsConnected)
                    return;

                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                {
                    Logger.Log("Accesstoken = string.empty");
                    return;
                }

                if (retry && await TwitchHelixApi.ValidateToken(Properties.Settings.Default.AccessToken))
                {
                    await RefreshToken();
                    // Retry once after refresh
                    await GetUserNameAsync(false);
                    return;
                }

                User? user = await TwitchHelixApi.GetUser();
                // The login is put in settings without Save here; it is written the next time
                // settings are saved.
                Instance.UserName = user.DisplayName;
                Properties.Settings.Default.Username = user.Login;
                Instance.DashboardVisible = true;
            }
            catch (WebException) { InternetCheck.Start(); }
            catch (BadParameterException ex)
            {
                Error.NewError("BadParameterException GetUserNameAsync", ex);
                Instance.Status = "Something went rong with twitch plz try again later BadParameter";
            }
            catch (Exception ex)
            {
                Error.NewError("GetUserNameAsync", ex);
            }
        }

        /// <summary>
        /// Requests new tokens with the saved refresh token. CanLogin works as a guard: it is
        /// cleared here so a second refresh can't start, and NewToken sets it again. Does nothing
        /// without a saved access token.
        /// </summary>
        public static async Task RefreshToken()
        {
            Logger.Log("Trying to refresh token....");
            if (!CommandsViewModel.CanLogin)
                return;

            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                return;

            CommandsViewModel.CanLogin = false;
            await OAuth.PostRefreshTokenAsync(Properties.Settings.Default.RefreshToken);
            Logger.Log("Token refreshed....");
            // Returns only after a 5 s pause, so the retry in GetUserNameAsync follows that delay.
            await Task.Delay(5000);
        }


        /// <summary>
        /// Returns the first channel entry and writes it to Status as "- title (game)"; for example
        /// title "Chill" with game "Chess" gives "- Chill (Chess)". Returns null only while
        /// offline. An empty status argument means the channel's own title is shown.
        /// </summary>
        public async static Task<ChannelInformation> GetChannel(string status)
        {
            if (!InternetCheck.IsConnected)
                return null;
            GetChannelInformationResponse channel = await TwitchHelixApi.GetChannel();
            ChannelInformation? _channel = channel.Data[0];

            if (status == string.Empty)
                status = _channel.Title;
            Instance.Status = $"- {status} ({_channel.GameName})";
            return _channel;
        }

        /// <summary>
        /// Sets the channel category, plus a title when title updating is on and the game has one,
        /// then marks the game active and refreshes status and the online report. Unlike
        /// SetTwitchGame it does not check the lock setting or the game's disable flag. A
        /// rate-limit error starts the 60 s pause.
        /// </summary>
        public static async Task SelectStatus(UserGames userGamesItem)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userGamesItem.category) || string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                    return;
                string? title = string.Empty;
                if (Properties.Settings.Default.UpdateTitle && !string.IsNullOrWhiteSpace(userGamesItem.titleName))
                {
                    title = await CommandsInTitle(userGamesItem.titleName);

                    await TwitchHelixApi.UpdateChannel(userGamesItem.category, title);

                    SetActive(userGamesItem.application);
                }
                else
                {
                    // An empty title is passed when no title is to be set.
                    await TwitchHelixApi.UpdateChannel(userGamesItem.category, "");
                    SetActive(userGamesItem.application);
                }

                // In the else branch title is still empty, so GetChannel shows the channel's
                // current title.
                await GetChannel(title);
                AddOnlineUser();
            }
            catch (WebException) { InternetCheck.Start(); }
            catch (TwitchLib.Api.Core.Exceptions.TooManyRequestsException) { OnRateLimited("SelectStatus"); }
            catch (Exception ex) { Error.NewError("SelectStatus", ex); }
        }

        /// <summary>
        /// Called from CategorySwitchTimer_Elapsed for the debounced foreground game. It applies
        /// the same category and title update as SelectStatus, but honors the lock setting and the
        /// game's disable flag, stops polling when logged out, counts popularity and updates rating
        /// timing while live.
        /// </summary>
        public async void SetTwitchGame(UserGames userGamesItem)
        {
            try
            {
                if (userGamesItem == null)
                    return;

                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                {
                    TwitchStatusTimer.Stop();
                    return;
                }

                if (!InternetCheck.IsConnected)
                    return;

                string? title = string.Empty;
                // With the lock on or the game disabled, the channel is left as it is and only the
                // status line is refreshed.
                if (Properties.Settings.Default.Lock || userGamesItem.disable)
                {
                    await GetStatus(title);
                    return;
                }
                
                if (string.IsNullOrWhiteSpace(userGamesItem.category))
                    return;
                
                if (Properties.Settings.Default.UpdateTitle && !string.IsNullOrWhiteSpace(userGamesItem.titleName))
                {
                    title = await CommandsInTitle(userGamesItem.titleName);

                    await TwitchHelixApi.UpdateChannel(userGamesItem.category, title);
                }
                else
                {
                    await TwitchHelixApi.UpdateChannel(userGamesItem.category, "");
                }

                await GetStatus(title);

                // Not awaited; popularity counts only while live, which it checks itself.
                SetPopularity();
                
                if (await TwitchHelixApi.StreamLive())
                {
                    ShowRating.CalculateTimeUntilRating();
                }
                
                // Marked active last, so from now on the category-switch timer treats this game as
                // current and stops switching.
                SetActive(userGamesItem.application);
            }
            catch (BadTokenException ex)
            {
                Error.NewError("Bad Token", ex);
                Instance.Status = "Bad token " + ex.Message;
            }
            catch (BadParameterException ex)
            {
                Error.NewError("SetTwitchStatus", ex);
            }
            catch (BadScopeException ex) { Error.NewError("BadScope", ex); }
            catch (WebException ex) { Error.NewError("No Internet", ex); InternetCheck.Start(); }
            catch (TwitchLib.Api.Core.Exceptions.TooManyRequestsException) { OnRateLimited("SetTwitchGame"); }
            catch (Exception ex) { Error.NewError("SetTwitchGame", ex); }
        }

        /// <summary>
        /// Replaces "$Subscriber" in a title with the subscriber total; for example "Goal
        /// ($Subscriber/50)" with 42 subscribers becomes "Goal (42/50)". Offline, or for a channel
        /// that is neither partner nor affiliate, the title comes back unchanged, placeholder
        /// included.
        /// </summary>
        public static async Task<string> CommandsInTitle(string title)
        {
            
            if (!InternetCheck.IsConnected)
                return title;

            string? commandTitle = title;
            if (!await TwitchHelixApi.IsPartnerAffiliate())
                return commandTitle;
            if (title.Contains("$Subscriber"))
            {
                GetBroadcasterSubscriptionsResponse subscriber = await TwitchHelixApi.GetSubscriber();
                commandTitle = title.Replace("$Subscriber", $"{subscriber.Total}");
            }

            return commandTitle;
        }

        /// <summary>
        /// First saved game whose executables include exeName, or null.
        /// </summary>
        public static UserGames GetUserGames(string exeName)
        {
            foreach (UserGames item in MainPageViewModel.UserGamesCollection)
            {
                if (AddGameViewModel.HasExe(item, exeName))
                    return item;
            }
            return null;
        }
        /// <summary>
        /// Looks for the exe in the downloaded games list first, then in the local new-games file.
        /// The file is read and deserialized again on every call and replaces NewGamesCollection.
        /// Returns null when the downloaded list is missing or neither source matches.
        /// </summary>
        public static BaseGamesModel GetBaseGames(string exeName)
        {
            if(AddGameViewModel.GamesCollection == null)
            {
                Logger.Log("GamesCollection = NULL");
                return null;
            }
            foreach (BaseGamesModel item in AddGameViewModel.GamesCollection)
            {
                if (AddGameViewModel.HasExe(item, exeName))
                    return item;
            }

            if (System.IO.File.Exists(JsonNewGamesCollection))
            {
                AddGameViewModel.NewGamesCollection = JsonConvert.DeserializeObject<ObservableCollection<BaseGamesModel>>(System.IO.File.ReadAllText(JsonNewGamesCollection));

                foreach (var item in AddGameViewModel.NewGamesCollection)
                {
                    if (AddGameViewModel.HasExe(item, exeName))
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets active on exactly the entries with this application name that are not disabled,
        /// clears it on all others, and saves; ToList iterates over a snapshot.
        /// </summary>
        private static void SetActive(string application)
        {
            foreach (var item in MainPageViewModel.UserGamesCollection.ToList())
            {
                item.active = item.application == application && !item.disable;
            }
            SaveCollection.WriteAllText(JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, CurrentMethod.GetCurrentMethod());
        }

        /// <summary>
        /// While the stream is live, raises by one the popularity of each saved game equal to
        /// BaseGamesItem, stopping at int.MaxValue so it can't overflow, and saves after each
        /// match.
        /// </summary>
        private static async void SetPopularity()
        {
            if (!InternetCheck.IsConnected)
                return;
            try
            {
                if (await TwitchHelixApi.StreamLive())
                {
                    foreach (UserGames item in MainPageViewModel.UserGamesCollection.ToList())
                    {
                        if (item.Equals(BaseGamesItem))
                        {
                            if (item.popularity != int.MaxValue)
                                item.popularity++;
                            SaveCollection.WriteAllText(JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, CurrentMethod.GetCurrentMethod());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error.NewError("SetPopularity", ex);
            }
        }

        /// <summary>
        /// Adds a known game to the saved library unless it is the app's own entry or already
        /// present. popcounter gives its popularity: after an add it goes up while the library has
        /// fewer than 6 games, else resets to 0; for example an empty library's first game gets 1
        /// and popcounter becomes 2.
        /// </summary>
        void SetNewGame(BaseGamesModel _item)
        {
            if (_item == null)
                return;
            if (_item.application.Equals("Twitch Switch"))
                return;
            if (!MainPageViewModel.UserGamesCollection.Any(item => item.Equals(_item)))
            {
                // Run on the UI dispatcher because this is reached from a timer thread and changes
                // an ObservableCollection.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {

                    MainPageViewModel.UserGamesCollection.Add(
                    new UserGames
                    {
                        popularity = popcounter,
                        application = _item.application,
                        category = _item.category,
                        boxArtUrl = _item.boxArtUrl,
                        executables = _item.executables
                    });
                    if (MainPageViewModel.UserGamesCollection.Count < 6)
                        popcounter++;
                    else
                        popcounter = 0;
                }));

                SaveCollection.WriteAllText(JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, CurrentMethod.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Runs every 5 s from ProccessTimer: reads the focused exe, matches it to a known game,
        /// adds that game to the library, then handles unknown apps. Does nothing offline; a
        /// WebException restarts the internet check and every other error is swallowed.
        /// </summary>
        public void GetProcessByName()
        {
            try
            {
                if (InternetCheck.IsConnected)
                {
                    ProcessName = GetCurrentProcessName();
                    
                    BaseGamesItem = GetBaseGames(ProcessName);
                    
                    SetNewGame(BaseGamesItem);

                    if (System.IO.File.Exists(JsonNewGamesCollection))
                    {
                        SetNewGame(BaseGamesItem);
                    }

                    HandleNewProcess();
                }
            }
            catch (WebException) { InternetCheck.Start(); }
            catch (Exception) { }
        }

        /// <summary>
        /// For a focused exe that matched no known game: refreshes the process list in the
        /// background, shows the exe, and looks it up among scanned files by substring match on the
        /// exe name. The first match supplies the product name from the file's version info, or
        /// else the exe name without ".exe", so "tool.exe" gives "tool". With an empty file list
        /// nothing more changes.
        /// </summary>
        static void HandleNewProcess()
        {
            if (BaseGamesItem == null)
            {
                _ = Task.Run(() => { AddGameViewModel.GetProcessList(); });
                Instance.Process = ProcessName;
                Instance.ProductName = string.Empty;
                string exeName = string.Empty;
                string productName = string.Empty;

                if (FileCollection.Count > 0)
                {
                    foreach (FileModel item in FileCollection)
                    {
                        exeName = Path.GetFileName(item.Path);

                        if (ProcessName.Contains(exeName))
                        {
                            item.ExeName = exeName;
                            if (!string.IsNullOrEmpty(FileVersionInfo.GetVersionInfo(item.Path).ProductName))
                            {
                                productName = FileVersionInfo.GetVersionInfo(item.Path).ProductName;
                                item.ProductName = productName;
                            }
                            else
                            {
                                productName = ProcessName.Replace(".exe", string.Empty);
                                item.ProductName = productName;
                            }
                            break;
                        }
                    }
                    // With no match productName stays empty, the banner text names no app and
                    // IsNewGame becomes false.
                    Instance.ProductName = productName;
                    Instance.ApplicationFoundContent = "New application: " + Instance.ProductName;
                    Instance.IsNewGame = !string.IsNullOrWhiteSpace(Instance.ProductName);
                }
            }
        }

        /// <summary>
        /// Creates the commercial timer once. Its interval is one hour divided by the repeat
        /// setting plus one: 3600000/(1+2) = 1200000 ms, a commercial every 20 minutes, while a
        /// repeat of 0 gives one per hour. Each tick runs a commercial and re-reads the setting.
        /// The timer starts only when commercials are enabled in options.
        /// </summary>
        public void SetCommercialTimer()
        {
            try
            {
                if (RunCommercialTimer == null)
                {
                    if (OptionsPageViewModel.OptionsModel == null)
                        OptionsPageViewModel.OptionsModel = new OptionsModel();

                    RunCommercialTimer = new System.Timers.Timer((3600000 / (1 + Properties.Settings.Default.CommercialRepeat)));
                    RunCommercialTimer.Elapsed += (a, b) =>
                    {
                        OptionsPageViewModel.RunCommercial();
                        RunCommercialTimer.Interval = (3600000 / (1+Properties.Settings.Default.CommercialRepeat));
                    };
                    if (OptionsPageViewModel.OptionsModel.RunCommercial)
                    {
                        RunCommercialTimer.Start();
                        OptionsPageViewModel.TimerStart();
                    }
                    // A changed repeat value restarts the timer with the new interval through
                    // OptionsModel_Repeat.
                    OptionsPageViewModel.OptionsModel.Repeat += OptionsModel_Repeat;

                    TimerList.Add(RunCommercialTimer);
                }
            }
            catch (Exception ex)
            {
                Error.NewError("SetCommercialTimer", ex);
            }
        }

        /// <summary>
        /// Stops, sets the new interval and starts again, so the new period counts from now; for
        /// repeat 3 the interval is 3600000/4 = 900000 ms, 15 minutes.
        /// </summary>
        private void OptionsModel_Repeat(int repeat)
        {
            RunCommercialTimer.Stop();
            RunCommercialTimer.Interval = (3600000/(1+repeat));
            RunCommercialTimer.Start();
        }

        /// <summary>
        /// Creates the status timer at 2000 ms and leaves it stopped; NewToken and the connect
        /// handler start it, and GetStatus sets its interval.
        /// </summary>
        public void SetStatusTimer()
        {
            if (TwitchStatusTimer == null)
            {
                TwitchStatusTimer = new System.Timers.Timer(2 * _statusTimerInterval);
                TwitchStatusTimer.Elapsed += TwitchStatusTimer_Elapsed;
                TimerList.Add(TwitchStatusTimer);
            }
        }
        
        /// <summary>
        /// Polls the focused process every 5 s through GetProcessByName.
        /// </summary>
        public void SetProccessTimer()
        {
            if (ProccessTimer == null)
            {
                ProccessTimer = new System.Timers.Timer(5000);
                ProccessTimer.Elapsed += (a, b) =>
                {
                    GetProcessByName();
                };
                ProccessTimer.Start();
                TimerList.Add(ProccessTimer);
            }
        }

        /// <summary>
        /// Every 8 s rebuilds the promotion list from the saved games on a worker thread and stores
        /// it for the main page.
        /// </summary>
        public void SetPromoTimer()
        {
            if (PromoTimer == null)
            {
                PromoTimer = new System.Timers.Timer(8000);
                PromoTimer.Elapsed += (a, b) =>
                {
                    _ = Task.Run(async () =>
                    {
                        var _promoCollection = await Promotion.AddPromotion(MainPageViewModel.UserGamesCollection);
                        MainPageViewModel.PromoCollection = _promoCollection;
                        return _promoCollection;
                    });
                };
                PromoTimer.Start();
                TimerList.Add(PromoTimer);
            }
        }

        /// <summary>
        /// Ticks every second; CategorySwitchTimer_Elapsed does the debounce, so the 1 s period is
        /// also its timing resolution.
        /// </summary>
        public void SetCategorySwitchTimer()
        {
            if (CategorySwitchTimer == null)
            {
                CategorySwitchTimer = new System.Timers.Timer(1000);
                CategorySwitchTimer.Elapsed += CategorySwitchTimer_Elapsed;
                CategorySwitchTimer.Start();
                TimerList.Add(CategorySwitchTimer);
            }
        }

        /// <summary>
        /// Switches the channel category to the focused game once it has stayed in front for 30 s.
        /// Trace: at 0 s game B, not active, comes to the front and becomes pending; ticks before
        /// 30 s return; the first tick at 30 s or later clears pending and calls SetTwitchGame.
        /// Bringing game C forward in between restarts the count for C, and an unknown or already
        /// active game clears it.
        /// </summary>
        private void CategorySwitchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!InternetCheck.IsConnected)
                    return;

                if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
                    return;

                // During a rate-limit pause no switch is attempted, and the pending game is kept.
                if (DateTime.UtcNow < _rateLimitedUntil)
                    return;

                // ProcessName is refreshed here too, and the new-app banner check compares against
                // it.
                UserGames currentGame = GetUserGames(ProcessName = GetCurrentProcessName());
                UserGames activeGame = MainPageViewModel.UserGamesCollection.FirstOrDefault(x => x.active);

                if (currentGame == null || ReferenceEquals(currentGame, activeGame))
                {
                    _pendingGame = null;
                    return;
                }

                // Wait until the same game stays in front long enough before switching
                if (!ReferenceEquals(_pendingGame, currentGame))
                {
                    _pendingGame = currentGame;
                    _pendingSince = DateTime.UtcNow;
                    return;
                }

                if ((DateTime.UtcNow - _pendingSince).TotalSeconds < CategorySwitchDelaySeconds)
                    return;

                // Cleared before the switch so the next tick starts fresh; once SetTwitchGame
                // marks the game active, the check above returns early.
                _pendingGame = null;
                SetTwitchGame(currentGame);
            }
            catch (Exception ex)
            {
                Error.NewError("CategorySwitchTimer_Elapsed", ex);
            }
        }

        /// <summary>
        /// Stops every registered timer; they are only stopped, not disposed.
        /// </summary>
        public static void StopAllTimer()
        {
            if (TimerList == null)
                return;
            TimerList.ForEach(x => x.Stop());
        }

        /// <summary>
        /// Status poll: refreshes ProcessName, the user name and, when a token exists, the live
        /// flag (errors ignored), then reports online usage.
        /// </summary>
        private async void TwitchStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ProcessName = GetCurrentProcessName();
            if (!InternetCheck.IsConnected)
                return;

            await GetUserNameAsync();

            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
            {
                try
                {
                    Instance.IsStreamLive = await TwitchHelixApi.StreamLive();
                }
                catch (Exception) { }
            }

            // The interval is the logged-in poll only after GetStatus has seen an access token. While
            // logged out it is 2000 or 5000, so usage is reported only for a logged-in user.
            if (TwitchStatusTimer.Interval == _twitchStatusInterval)
                AddOnlineUser();
        }

        /// <summary>
        /// Generated hook called when IsStreamLive changes; reports channel info to the remote
        /// client when one is registered, without waiting for it.
        /// </summary>
        partial void OnIsStreamLiveChanged(bool value)
        {
            try
            {
                var remoteClient = App.Services?.GetService<IRemoteClient>();
                if (remoteClient != null)
                    remoteClient.ReportChannelInfoAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Scans each saved location for executables and adds those whose exe name isn't listed
        /// yet, so the first path found for a name is kept. Only subfolders of a location are
        /// searched, recursively; with a location C:\Games, C:\Games\A\bin\a.exe is found but
        /// C:\Games\setup.exe isn't. The collection is added to, never cleared.
        /// </summary>
        public static ObservableCollection<FileModel> GetFiles()
        {
            RemoveEnable = false;
            if (FileCollection == null)
                FileCollection = new ObservableCollection<FileModel>();
            if (System.IO.File.Exists(JsonScanLocationsCollection))
            {
                // Replaces the shared scan-location list with the saved file's contents.
                OptionsModel.FilePathCollection = JsonConvert.DeserializeObject<ObservableCollection<FolderPathModel>>(System.IO.File.ReadAllText(JsonScanLocationsCollection));
                foreach (FolderPathModel item in OptionsModel.FilePathCollection.ToList())
                {
                    try
                    {
                        foreach (string directory in Directory.GetDirectories(item.Directory))
                        {
                            // Skip hidden/system directories
                            if (IsHiddenOrSystem(new DirectoryInfo(directory)))
                                continue;

                            foreach (string exePath in Directory.GetFiles(directory, "*.exe", SearchOption.AllDirectories))
                            {
                                string exeName = Path.GetFileName(exePath);

                                if (!FileCollection.Any(x => x.ExeName.Equals(exeName)))
                                {
                                    FileCollection.Add(new FileModel { Path = exePath, ExeName = exeName });
                                }
                            }
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // A location that no longer exists is removed from the list on the UI
                        // thread; other errors skip that location silently.
                        Application.Current.Dispatcher.Invoke(() => OptionsModel.FilePathCollection.Remove(item));
                    }
                    catch (Exception) { }
                }
            }
            RemoveEnable = true;
            return FileCollection;
        }

        /// <summary>
        /// Scans the saved locations for executables that match known games and adds new ones to
        /// the library, showing progress in ScanPurpose. Runs only while online; ScanActive and
        /// RemoveEnable are reset at the end unless an exception escapes to the catches.
        /// </summary>
        public static void GetFilesAddNewItem()
        {
            try
            {
                int numberOfGames = 0;
                if (InternetCheck.IsConnected)
                {
                    Instance.ScanPurpose = "Scanning new games...";
                    Instance.ScanActive = true;
                    RemoveEnable = false;
                    // The games-list download is started but not awaited, so the matching below
                    // uses the list already loaded.
                    _ = Task.Run(async () =>
                    {
                        var _gamesCollection = await GetGamesCollection("GetFilesAddNewItem");
                        AddGameViewModel.GamesCollection = _gamesCollection;
                        return _gamesCollection;
                    });

                    if (System.IO.File.Exists(JsonScanLocationsCollection))
                    {
                        OptionsModel.FilePathCollection = JsonConvert.DeserializeObject<ObservableCollection<FolderPathModel>>(System.IO.File.ReadAllText(JsonScanLocationsCollection));
                        foreach (FolderPathModel item in OptionsModel.FilePathCollection.ToList())
                        {
                            // A location that is gone or unreachable is passed over, so the others are still scanned.
                            foreach (string directory in Directory.Exists(item.Directory) ? Directory.GetDirectories(item.Directory) : Array.Empty<string>())
                            {
                                try
                                {
                                    // Skip hidden/system directories (e.g., "System Volume Information")
                                    if (IsHiddenOrSystem(new DirectoryInfo(directory)))
                                        continue;

                                    foreach (string exePath in Directory.GetFiles(directory, "*.exe", SearchOption.AllDirectories))
                                    {
                                        ScanFolderPath = exePath;
                                        // Every executable found is matched against the known
                                        // games. Skipping the app's own entry keeps it out of the
                                        // library.
                                        // A local, as the process timer sets BaseGamesItem meanwhile.
                                        BaseGamesModel baseGame = GetBaseGames(Path.GetFileName(exePath));
                                        if (baseGame == null || baseGame.application == "Twitch Switch")
                                            continue;
                                        // Equality with an existing entry decides duplicates, so a
                                        // game already in the library isn't added twice.
                                        if (!MainPageViewModel.UserGamesCollection.Any(item => item.Equals(baseGame)))
                                        {
                                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                MainPageViewModel.UserGamesCollection.Add(
                                                new UserGames
                                                {
                                                    popularity = popcounter,
                                                    application = baseGame.application,
                                                    category = baseGame.category,
                                                    boxArtUrl = baseGame.boxArtUrl,
                                                    executables = baseGame.executables
                                                });
                                                // numberOfGames changes only inside this dispatcher
                                                // call, which also writes the progress text.
                                                numberOfGames++;
                                                if (MainPageViewModel.UserGamesCollection.Count < 6)
                                                    popcounter++;
                                                else
                                                    popcounter = 0;
                                                Instance.ScanPurpose = "Scanning... new games found: " + numberOfGames;
                                            }));

                                            // Saved after each added game, so games found before
                                            // an error are kept.
                                            SaveCollection.WriteAllText(JsonUserGamesCollection, MainPageViewModel.UserGamesCollection, CurrentMethod.GetCurrentMethod());
                                        }
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                }
                Instance.ScanActive = false;
                RemoveEnable = true;
            }
            catch (WebException) { InternetCheck.Start(); }
            catch (IOException ex) { Error.NewError("GetFilesAddNewItem", ex); }
            catch (UnauthorizedAccessException ex) { Error.NewError("GetFilesAddNewItem", ex); }
            catch (Exception ex) { Error.NewError("GetFilesAddNewItem", ex); }
        }
        /// <summary>
        /// Creates a shell shortcut through the WScript.Shell COM object in the user's Startup
        /// folder, pointing at an exe path in that same folder.
        /// </summary>
        private void CreateShortcut()
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(t);
            var sc = shell.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\Twitch Switch.lnk");

            sc.Description = "Shortcut for a Twitch Switch";
            sc.TargetPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\Twitch Switch.exe";

            sc.Save();
        }

        /// <summary>
        /// Grants the built-in Users group full control of a directory: one rule set on the
        /// directory itself, and a second, inherit-only rule added so child folders and files
        /// receive it. Nothing is written until SetAccessControl at the end; if either change isn't
        /// applied to the in-memory descriptor, it throws before that.
        /// </summary>
        private static void SetFullControlPermissionsToEveryone(string path)
        {
            // There are lots of different ways one can represent groups. However, no matter which way, the end result is that group name must be resolved to a SID.
            var group = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            // create the new access rule.
            var accessRule = new FileSystemAccessRule(group, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
            var dirInfo = new DirectoryInfo(path);

            // Get a DirectorySecurity object that represents the
            // current security settings.
            var dirSecurity = dirInfo.GetAccessControl(AccessControlSections.Access);
            bool modified;
            // Add the FileSystemAccessRule to the security settings. 
            dirSecurity.ModifyAccessRule(AccessControlModification.Set, accessRule, out modified);

            if (!modified)
            {
                throw new InvalidOperationException("Failed to give full-control permission to all users for path " + path);
            }
            //new access rule for inherited sub items. You need to use another access control entry (ACE).
            var aceForInheritedChildren = new FileSystemAccessRule(group, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);

            // Add new ace to DirectorySecurity and save it to DirectoryInfo.
            bool modifiedInheritance;
            dirSecurity.ModifyAccessRule(AccessControlModification.Add, aceForInheritedChildren, out modifiedInheritance);

            if (!modifiedInheritance)
            {
                throw new InvalidOperationException("Failed to give full-control permission inheritance to all users for " + path);
            }
            dirInfo.SetAccessControl(dirSecurity);
        }

        /// <summary>
        /// Returns true if this is hidden or system file, otherwise false. 
        /// </summary>
        /// <param name="fileOrDirectoryInfo"></param>
        /// <returns></returns>
        public static bool IsHiddenOrSystem(FileSystemInfo fileOrDirectoryInfo)
        {
            // Either attribute is enough; a folder marked System but not Hidden is skipped by the
            // scans too.
            return fileOrDirectoryInfo.Attributes.HasFlag(FileAttributes.System) || fileOrDirectoryInfo.Attributes.HasFlag(FileAttributes.Hidden);
        }

        /// <summary>
        /// Returns ".exe" alone when no active process is found, because the null name concatenates
        /// as an empty string.
        /// </summary>
        private string GetCurrentProcessName()
        {
            // This uses the exe name of the window currently in focus
            using var activeProcess = ForgroundWindow.GetActiveProcess();
            return activeProcess?.ProcessName + ".exe";
        }

        /// <summary>
        /// Downloads and deserializes the shared games list. Any failure restarts the internet
        /// check, is logged, and returns null, which the connect handler and GetBaseGames check
        /// for.
        /// </summary>
        public static async Task<ObservableCollection<BaseGamesModel>> GetGamesCollection(string source = null)
        {
            try
            {
                Logger.Log("Loading GamesCollection.... Source: " + source);
                string gamesCollection = await _gamesHttp.GetStringAsync(ServerAddress.Backend("https://streamtool.example/GamesCollection.json"));

                return JsonConvert.DeserializeObject<ObservableCollection<BaseGamesModel>>(gamesCollection);
            }
            catch (Exception ex)
            {
                InternetCheck.Start();
                Error.NewError("GetGamesCollection", ex);
                Logger.Log("GetGamesCollection: " + ex.Message);
                return null;
            }
        }
    }
}
