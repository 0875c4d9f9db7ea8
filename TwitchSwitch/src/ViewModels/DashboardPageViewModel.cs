/*
 * Backs a dashboard page that shows live channel figures read through
 * MainWindowViewModel.TwitchHelixApi. Commands are bound to static methods, and those methods,
 * like the static timer handlers, reach the page through Instance, which the constructor points at
 * the newest view model. LoadPropertys is the central refresh: it checks the token, loads channel
 * and subscriber figures on a worker task, switches the live-only flags, and then refreshes the
 * followed-streams list unless the host box has focus. DashboardTimer repeats LoadPropertys every
 * 30 seconds while the page is loaded, SessionTimer polls the uptime while live, and PreRollTimer
 * counts down an eight-minute ad lockout. GetFollowedChannels is guarded so overlapping refreshes
 * from the button, the page load and the timer skip instead of queueing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Twitch_Switch.Commands;
using Twitch_Switch.Helper;
using Twitch_Switch.Models;
using TwitchLib.Api.Core.Exceptions;
using TwitchLib.Api.Helix.Models.Channels.GetChannelInformation;
using TwitchLib.Api.Helix.Models.Channels.GetChannelFollowers;
using TwitchLib.Api.Helix.Models.Streams.GetStreams;
using TwitchLib.Api.Helix.Models.Streams.GetFollowedStreams;
using TwitchLib.Api.Helix.Models.Subscriptions;
using TwitchLib.Api.Helix.Models.Users.GetUsers;
using Timer = System.Timers.Timer;

namespace Twitch_Switch.ViewModels;

public partial class DashboardPageViewModel : BaseViewModel
{
    private const string Placeholder = "-";

    [ObservableProperty]
    private bool _canUpdateHost = true;

    [ObservableProperty]
    private bool _canUpdateTitle = true;

    [ObservableProperty]
    private string _follower = Placeholder;

    [ObservableProperty]
    private string _session = Placeholder;

    [ObservableProperty]
    private string _subPoints = Placeholder;

    [ObservableProperty]
    private string _subscriber = Placeholder;

    [ObservableProperty]
    private string _viewer = Placeholder;

    [ObservableProperty]
    private string _views = Placeholder;

    [ObservableProperty]
    private string _preRoll = Placeholder;

    [ObservableProperty]
    private string _recentGamesCollectionSize = "209";

    [ObservableProperty]
    private string? _title;

    [ObservableProperty]
    private string? _goLive;

    [ObservableProperty]
    private bool _canRaid;

    [ObservableProperty]
    private bool _prerollVisibility;

    [ObservableProperty]
    private bool _sessionVisibility;

    [ObservableProperty]
    private bool _viewerVisibility;

    [ObservableProperty]
    private bool _canAdvertising;
    public ObservableCollection<Host> HostCollection { get; set; } = new();
    public ObservableCollection<UserGames> RecentGamesPlayedCollection { get; set; } = new();
    /// <summary>
    /// Static and swapped for MainWindowViewModel.UserTitleCollection in the constructor, so every
    /// instance and RemoveTitle work on that one shared list.
    /// </summary>
    public static ObservableCollection<string> UserTitleCollection { get; set; } = new();

    public RelayCommand RefreshHostRaidListCmd { get; set; } = new(RefreshHostRaidList);
    public RelayCommand RemoveTitleCommand { get; set; } = new(RemoveTitle);
    public RelayCommand GotKeyboardFocusCommand { get; set; } = new(GotKeyboardFocus);
    public RelayCommand LoadedCommand { get; set; } = new(Loaded);
    /// <summary>
    /// Shares GotKeyboardFocus with the focus-gained command, so only the parameter passed on each
    /// event decides both update flags.
    /// </summary>
    public RelayCommand LostKeyboardFocusCommand { get; set; } = new(GotKeyboardFocus);

    public OptionsModel OptionsModel { get; set; } = new();
    public CommandsViewModel CommandModel { get; set; } = new();
    public AddGame AddGame { get; set; } = new();
    public static UserGames? Promogame { get; set; }

    /// <summary>
    /// Async void, so a lacking OAuth scope is handled here and marks the login as bad; other
    /// exceptions are reported, as nothing awaits this.
    /// </summary>
    private static async void RefreshHostRaidList(object obj)
    {
        try
        {
            await GetFollowedChannels();
        }
        catch (BadScopeException)
        {
            MainWindowViewModel.Instance.BadLogin = true;
        }
        catch (Exception ex)
        {
            Error.NewError(nameof(RefreshHostRaidList), ex);
        }
    }

    private static void RemoveTitle(object obj)
    {
        // The command parameter must be the title string itself, since it is cast directly and
        // then removed from the shared list and its JSON store.
        var title = (string)obj;
        LoadCollection.RemoveItem(UserTitleCollection, title, MainWindowViewModel.JsonUserTitleCollection);
    }

    /// <summary>
    /// Both one-second timers tick per second; DashboardTimer ticks every 30 seconds. prerolltime
    /// is the countdown state carried between PreRollTimer ticks and starts at 480 seconds.
    /// </summary>
    public static Timer PreRollTimer = new(1000);
    private static Timer SessionTimer = new(1000);
    private static Timer DashboardTimer = new(30000);
    private static TimeSpan prerolltime = TimeSpan.FromSeconds(480);

    private static async void Loaded(object obj)
    {
        // "loaded" starts the 30-second refresh and loads the list at once, because the timer's
        // first tick only comes 30 seconds later; any other parameter stops the refresh.
        if ((string)obj == "loaded")
        {
            //get followed channels and save to hostcollection
            DashboardTimer.Start();
            try
            {
                await GetFollowedChannels();
            }
            catch (BadScopeException)
            {
                MainWindowViewModel.Instance.BadLogin = true;
            }
            catch (Exception ex)
            {
                Error.NewError(nameof(Loaded), ex);
            }
        }
        else
        {
            DashboardTimer.Stop();
        }
    }

    private static void GotKeyboardFocus(object obj)
    {
        var focusParameter = (string)obj;
        // A blank or null parameter allows host list updates, and any other text blocks them, for
        // example while the host field is being edited.
        if (string.IsNullOrWhiteSpace(focusParameter))
        {
            Instance.CanUpdateHost = true;
        }
        else
        {
            Instance.CanUpdateHost = false;
        }

        // Only the exact text "True" allows the title to be overwritten; "true", blank or null
        // block it. For example, "True" gives CanUpdateHost false and CanUpdateTitle true.
        if (focusParameter == "True")
        {
            Instance.CanUpdateTitle = true;
        }
        else
        {
            Instance.CanUpdateTitle = false;
        }
    }

    public string NowHosting
    {
        set
        {
            var temp = value;
            // Blank values are stored unprefixed; a name such as "foo" becomes "HOSTING: foo".
            if (!string.IsNullOrWhiteSpace(temp))
            {
                temp = "HOSTING: " + value;
            }

            // The comparison uses the prefixed text, so setting the same channel name twice raises
            // no change notification.
            if (_nowHosting == temp)
            {
                return; //no reason for change
            }

            _nowHosting = temp;
            Notify(nameof(NowHosting));
        }
        get => _nowHosting;
    }

    public static DashboardPageViewModel Instance { get; private set; } = null!;
    private string? _nowHosting;
    /// <summary>
    /// One permit, taken with a zero timeout in GetFollowedChannels, so a second concurrent call
    /// returns at once instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim FollowedChannelsLock = new(1, 1);

    private static bool TimersWired;

    /// <summary>
    /// The timers are static and their handlers work on Instance, which always points to the
    /// latest instance, so the handlers are attached once for the whole process.
    /// </summary>
    public DashboardPageViewModel()
    {
        // Set first because the static commands and timer handlers always act on Instance, even
        // after a newer view model replaces this one.
        Instance = this;
        UserTitleCollection = MainWindowViewModel.UserTitleCollection;
        // Replaces the empty collections with shared ones from the other view models, so the page
        // shows the same items those view models hold.
        RecentGamesPlayedCollection = MainPageViewModel.UserGamesCollection;

        if (!TimersWired)
        {
            PreRollTimer.Elapsed += PreRollTimer_Elapsed;
            SessionTimer.Elapsed += SessionTimer_Elapsed;
            DashboardTimer.Elapsed += (_, _) => { Instance.LoadPropertys(); };
            TimersWired = true;
        }
        LoadPropertys();
    }

    private void PreRollTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        // One second per tick: starting from 480 s, the first tick shows "00:07:59" and the 480th
        // reaches zero.
        prerolltime = prerolltime.Add(TimeSpan.FromSeconds(-1));
        Application.Current.Dispatcher.Invoke(() => { Instance.PreRoll = prerolltime.ToString(); });
        Instance.PrerollVisibility = true;
        Instance.CanAdvertising = false;
        // The exact zero test works because whole seconds are subtracted from a whole-second
        // start; reaching zero stops the timer, re-enables advertising and rearms the countdown
        // for the next start.
        if (prerolltime.TotalSeconds == 0)
        {
            PreRollTimer.Stop();
            Instance.CanAdvertising = true;
            Instance.PrerollVisibility = false;
            prerolltime = TimeSpan.FromSeconds(480); //reset
        }
    }

    public async void GetNowHosting()
    {
        try
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected)
            {
                return;
            }

            var channel = Properties.Settings.Default.Username;
            if (string.IsNullOrWhiteSpace(channel))
            {
                return;
            }

            // Without a connection or a saved username, the method returns quietly before any chat
            // client is connected.
            var hostClient =
                await MainWindowViewModel.TwitchHelixApi.ConnectChatClient(channel);

            hostClient.OnError += HostClient_OnError;
        }
        catch (Exception ex)
        {
            Error.NewError(nameof(GetNowHosting), ex);
        }
    }

    private void HostClient_OnError(object? sender, TwitchLib.Communication.Events.OnErrorEventArgs e)
    {
    }

    private async void SessionTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (!MainWindowViewModel.InternetCheck.IsConnected)
        {
            return;
        }

        // The first tick comes one second after Start, and this switches every later tick to once
        // a minute.
        SessionTimer.Interval = 60000;
        try
        {
            var uptime = await MainWindowViewModel.TwitchHelixApi.GetUptime();
            // A null Application.Current means the application is shutting down, so the uptime is
            // dropped instead of being dispatched.
            if (Application.Current == null)
            {
                Logger.Log("SessionTimer_Elapsed: current null");
                return;
            }

            // Hours and minutes are not zero-padded, so an uptime of 1 h 5 min shows "1:5".
            Application.Current.Dispatcher.Invoke(() => { Instance.Session = $"{uptime.Hours}:{uptime.Minutes}"; });
            Instance.SessionVisibility = true;
        }
        catch (Exception)
        {
            Logger.Log("SessionTimer_Elapsed: current oder uptime null");
        }
    }

    public async void LoadPropertys()
    {
        try
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.AccessToken))
            {
                return;
            }

            var validate =
                await MainWindowViewModel.TwitchHelixApi.ValidateToken(Properties.Settings.Default.AccessToken);

            // A true result from ValidateToken triggers a token refresh and a new, unawaited
            // LoadPropertys run; this run then continues with the remaining steps.
            if (validate)
            {
                Logger.Log("LoadPropertys: Refreshing token");
                await MainWindowViewModel.RefreshToken();
                LoadPropertys();
            }

            if (string.IsNullOrWhiteSpace(MainWindowViewModel.TwitchHelixApi.UserId))
            {
                Logger.Log("191. Dashboard LoadPropertys userid is null");
                return;
            }

            // Awaiting the Task.Run rethrows anything GetChannelPropertys does not catch itself,
            // such as BadScopeException, so it reaches the catches below.
            await Task.Run(async () => { await GetChannelPropertys(); });
            var islive = await MainWindowViewModel.TwitchHelixApi.StreamLive();
            if (islive)
            {
                // Starting an already running System.Timers.Timer has no further effect, so
                // repeated refreshes while live keep one session poll going.
                SessionTimer.Start();
                var currentstream = await MainWindowViewModel.TwitchHelixApi.GetLiveStream();
                if (currentstream == null)
                {
                    Logger.Log("LoadPropertys: stream is null");
                    return;
                }

                Instance.Viewer = MakeHidden(Properties.Settings.Default.HideViewer, currentstream.ViewerCount.ToString());
                Instance.ViewerVisibility = true;

                // A running pre-roll countdown keeps advertising disabled; its last tick turns it
                // back on.
                if (!PreRollTimer.Enabled)
                {
                    Instance.CanAdvertising = true; //just can advertising, if preroll is not active
                }

                Instance.CanRaid = true;
            }
            else
            {
                // Offline hides the live-only figures, disables raid and advertising, and stops
                // the uptime polling.
                Instance.SessionVisibility = false;
                Instance.ViewerVisibility = false;
                Instance.CanAdvertising = false;
                Instance.CanRaid = false;
                SessionTimer.Stop();
            }

            // Skipped while the host field has focus, so the list under the user's input is not
            // replaced.
            if (Instance.CanUpdateHost)
            {
                try
                {
                    await GetFollowedChannels();
                }
                catch (BadScopeException)
                {
                    // Here a missing scope only marks the login as bad, without an error report,
                    // so the figures loaded above stay valid.
                    MainWindowViewModel.Instance.BadLogin = true;
                }
            }
        }
        catch (BadScopeException ex)
        {
            MainWindowViewModel.Instance.BadLogin = true;
            Error.NewError(nameof(LoadPropertys), ex);
        }
        catch (Exception ex)
        {
            Error.NewError(nameof(LoadPropertys), ex);
            Logger.Log("Dashboard LoadPropertys" + ex.Message);
        }
    }

    public static async Task GetFollowedChannels()
    {
        if (!MainWindowViewModel.InternetCheck.IsConnected)
        {
            return;
        }

        // WaitAsync(0) fails at once when a refresh already holds the lock, so this call returns
        // and lets the running one finish.
        if (!await FollowedChannelsLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            var hosts = new List<Host>();
            var response = await MainWindowViewModel.TwitchHelixApi.GetFollowedStreams();
            // No data keeps the current list unchanged; the finally block still releases the lock.
            if (response?.Data == null)
            {
                return;
            }

            hosts = new List<Host>(response.Data.Length);
            foreach (var stream in response.Data)
            {
                // One extra user lookup per live stream, only to get the profile image used as the
                // tile picture.
                var user = await MainWindowViewModel.TwitchHelixApi.GetUser(stream.UserName.ToLower());
                hosts.Add(new Host
                {
                    channel = stream.UserName,
                    category = stream.GameName,
                    boxArtUrl = user.ProfileImageUrl,
                    Url = "https://twitch.tv/" + stream.UserName
                });
            }

            // The new list is built off the UI thread and swapped into the bound collection in one
            // dispatcher call, so the view never shows a half-filled list.
            Application.Current.Dispatcher?.Invoke(() =>
            {
                DashboardPageViewModel.Instance.HostCollection.Clear();
                foreach (var host in hosts)
                {
                    DashboardPageViewModel.Instance.HostCollection.Add(host);
                }
            });
        }
        finally
        {
            FollowedChannelsLock.Release();
        }
    }

    public static async Task GetChannelPropertys()
    {
        try
        {
            var channel = await MainWindowViewModel.TwitchHelixApi.GetChannel("");
            if (channel == null)
            {
                return;
            }

            // Only the first entry of Data is used as the channel's information.
            var channelguy = channel.Data[0];
            // The title and game are forwarded only when an IRemoteClient is registered in
            // App.Services.
            var remoteClient = App.Services?.GetService<Remote.IRemoteClient>();
            if (remoteClient != null)
            {
                await remoteClient.ReportChannelInfoAsync(channelguy.Title, channelguy.GameName);
            }

            var followers = await MainWindowViewModel.TwitchHelixApi.GetFollower();
            var user = await MainWindowViewModel.TwitchHelixApi.GetUser("");
            // The title is left alone while the user edits it, and a blank remote title never
            // clears it.
            if (Instance.CanUpdateTitle)
            {
                if (!string.IsNullOrWhiteSpace(channelguy.Title))
                {
                    Instance.Title = channelguy.Title;
                }
            }

            Instance.Follower = MakeHidden(Properties.Settings.Default.HideFollower, followers.Total.ToString());
            Instance.Views = MakeHidden(Properties.Settings.Default.HideViews, user.ViewCount.ToString());

            var subscriber = await MainWindowViewModel.TwitchHelixApi.IsPartnerAffiliate();
            // Subscriber count and points are only fetched for partner or affiliate channels;
            // otherwise they keep their last or placeholder values.
            if (subscriber)
            {
                var subs = await MainWindowViewModel.TwitchHelixApi.GetSubscriber();
                Instance.Subscriber = MakeHidden(Properties.Settings.Default.HideSubcriber, subs.Total.ToString());
                Instance.SubPoints = MakeHidden(Properties.Settings.Default.HideSubPoints, GetSubPoints(subs));
            }

            if (string.IsNullOrWhiteSpace(MainWindowViewModel.TwitchHelixApi.UserId))
            {
                return;
            }
            
        }
        catch (HttpRequestException ex)
        {
            Error.NewError("Dashboard GetChannelPropertys", ex);
            Logger.Log("Dashboard GetChannelPropertys" + ex.Message);
        }
    }

    public static string MakeHidden(bool hidden, string value)
    {
        // Hidden figures show the placeholder, for example MakeHidden(true, "250") gives "-" and
        // MakeHidden(false, "250") gives "250".
        if (hidden)
        {
            return Placeholder;
        }

        return value;
    }

    public static string GetSubPoints(GetBroadcasterSubscriptionsResponse sub)
    {
        var points = 0;
        foreach (var subgifter in sub.Data)
        {
            // Tiers give 1, 2 or 3 points and any other tier text gives none, so tiers 1000, 2000
            // and 3000 sum to 6.
            switch (subgifter.Tier)
            {
                case "1000":
                    points++;
                    break;
                case "2000":
                    points += 2; //2
                    break;
                case "3000":
                    // A tier-3 entry whose lowercased user name matches the saved Username adds
                    // nothing; the saved name is compared as stored, so its case matters.
                    if (!subgifter.UserName.ToLower().Equals(Properties.Settings.Default.Username))
                    {
                        points += 3;
                    }

                    break;
            }
        }

        return points.ToString();
    }
}
