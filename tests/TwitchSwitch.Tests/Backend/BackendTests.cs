using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reflection;
using AutoUpdaterDotNET;
using BackendStandIn;
using Newtonsoft.Json.Linq;
using ObsStandIn;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Files;
using Twitch_Switch.Games;
using Twitch_Switch.Helper;
using Twitch_Switch.Logging;
using Twitch_Switch.Models;
using Twitch_Switch.OBS;
using Twitch_Switch.Remote;
using Twitch_Switch.Twitch;
using Twitch_Switch.ViewModels;
using Twitch_Switch_Admin.Model;
using TwitchSwitch.Tests.Core;
using Xunit;

namespace TwitchSwitch.Tests.Backend;

/// <summary>
/// The program's back-end calls and remote control against the back-end stand-in on a free 127.0.0.1
/// port, reached through TWITCHSWITCH_BACKEND_URL (process-wide, so in the Core collection).
/// </summary>
[Collection("Core")]
public sealed class BackendTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly BlockingCollection<string> _printed = new();
    private readonly BackendServer _backend;
    private readonly ApiClient _api = new(new LoggerService(new PathProvider()), new SettingsService());

    public BackendTests()
    {
        _backend = new BackendServer(print: _printed.Add);
        Environment.SetEnvironmentVariable("TWITCHSWITCH_BACKEND_URL", _backend.Url);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TWITCHSWITCH_BACKEND_URL", null);
        _backend.Dispose();
    }

    /// <summary>The next line the stand-in printed that holds the text.</summary>
    private string Printed(string text)
    {
        // Each take waits up to 10 seconds for the next line, so the whole wait can run longer
        // while unrelated lines keep arriving; lines without the text are dropped.
        while (_printed.TryTake(out var line, Timeout))
            if (line.Contains(text)) return line;
        throw new Xunit.Sdk.XunitException($"the stand-in did not print '{text}'");
    }

    [Fact]
    public async Task ReportedUsersMakeTheCommunityListAndTheOnlineCount()
    {
        // The count answered after each report grows with every reported user: bob, reported
        // offline, still makes it 2.
        Assert.Equal(1, (await _api.AddUserAsync<OnlineUserResponse>(new User { name = "alice", status = true, category = "Chess" }, "user")).count);
        Assert.Equal(2, (await _api.AddUserAsync<OnlineUserResponse>(new User { name = "bob", status = false }, "user")).count);

        var users = await _api.GetLiveStreamUsersAsync("livestreamuser");
        // bob was reported without a category, so his entry comes back with null there.
        Assert.Equal([("alice", true, "Chess"), ("bob", false, null)], users.Select(u => (u.name, u.status, u.category)));
        Assert.Equal(2, await _api.GetUserOnlineAsync("useronline"));
    }

    [Fact]
    public async Task APromotionClickRaisesItsCount()
    {
        // As the promotion tile's click does: read the last count, then count up.
        var before = (await _api.GetLastClickCountAsync<ObservableCollection<PromotionModel>>(1, "clicks")).Single();
        // The count read before is passed on; the second read must then show exactly one more.
        await _api.CountUpAsync(1, before.Clicks, "count");

        var after = (await _api.GetLastClickCountAsync<ObservableCollection<PromotionModel>>(1, "clicks")).Single();
        Assert.Equal(before.Clicks + 1, after.Clicks);
    }

    [Fact]
    public async Task AnAddedGameReachesTheGamesListWithItsExeAndLauncher()
    {
        // AddGame is static, so the finally block puts back a fresh one for the tests that run
        // afterwards.
        AddGameViewModel.AddGame = new() { ExeName = "newgame", Client = "launcher" };
        try
        {
            await AddGameViewModel.InsertGame("New Game", "New Game", "https://art.example/new.jpg", "tester");
            Printed("games_create: New Game (newgame.exe) by tester");

            // MainWindowViewModel.GetGamesCollection needs WPF; the detection service loads the same list.
            var paths = new PathProvider();
            var log = new LoggerService(paths);
            var games = await new GameDetectionService(paths, new FileService(log), log).GetGamesCollectionAsync("test");
            var game = games.Single(g => g.application == "New Game");
            // Both the ExeName and the Client launcher come back as executables, each with .exe
            // appended: newgame gives newgame.exe, launcher gives launcher.exe.
            Assert.Equal(["newgame.exe", "launcher.exe"], game.executables.win32);
        }
        finally
        {
            AddGameViewModel.AddGame = new();
        }
    }

    [Fact]
    public void TheSilentUpdateCheckReportsANewerVersionAndItsInstallerOnTheBackend()
    {
        // The replacement compares the feed with the entry assembly's version (the program's own when it runs).
        var installed = Assembly.GetEntryAssembly().GetName().Version;
        var newer = new Version(installed.Major + 1, 0, 0).ToString();
        var installer = Path.Combine(CoreTestSetup.DataHome, "TwitchSwitchSetup.exe");
        File.WriteAllText(installer, "installer");
        using var backend = new BackendServer(args: ["--UpdateVersion", newer, "--Installer", installer], print: _ => { });
        Environment.SetEnvironmentVariable("TWITCHSWITCH_BACKEND_URL", backend.Url);
        var checks = new BlockingCollection<UpdateInfoEventArgs>();
        // Subscribed before UpdateService's own handler, which needs the main window.
        AutoUpdater.CheckForUpdateEvent += checks.Add;
        try
        {
            UpdateService.CheckSilent();

            Assert.True(checks.TryTake(out var check, Timeout));
            Assert.Equal((newer, true, backend.Url + "/app/TwitchSwitchSetup.exe"), (check.CurrentVersion, check.IsUpdateAvailable, check.DownloadURL));
        }
        finally
        {
            AutoUpdater.CheckForUpdateEvent -= checks.Add;
        }
    }

    [Fact]
    public async Task HubCommandsReachObsAndTheNewSceneIsReported()
    {
        using var obs = new ObsServer();
        var service = new ObsService();
        var connected = new BlockingCollection<bool>();
        service.ConnectionStateChanged += (_, state) => connected.Add(state);
        var remote = new RemoteClient(service);
        var commands = new BlockingCollection<(string name, JObject payload)>();
        remote.CommandReceived += (name, payload) => commands.Add((name, payload));
        try
        {
            await service.ConnectAsync("127.0.0.1", obs.Port, "");
            Assert.True(connected.TryTake(out var state, Timeout) && state);
            // Not awaited: the remote client keeps running until StopAsync in the finally block.
            _ = remote.StartAsync();
            var register = Printed(" Register");
            var streamer = register[..^" Register".Length];

            await _backend.Command($"SetScene \"{streamer}\" \"Just Chatting\"");
            Printed($"{streamer} ReportActiveScene \"Just Chatting\"");
            Assert.Equal("Just Chatting", service.GetCurrentScene());

            // Start and stop are no toggles: a second start keeps the stream on, a second stop keeps it off.
            // The client runs the commands in order, so the scene report after them marks their end.
            foreach (var (method, scene) in new[] { ("StartStream", "Game"), ("StopStream", "Overlay") })
            {
                await _backend.Command($"{method} \"{streamer}\"");
                await _backend.Command($"{method} \"{streamer}\"");
                await _backend.Command($"SetScene \"{streamer}\" {scene}");
                Printed($"{streamer} ReportActiveScene \"{scene}\"");
                Assert.Equal(method == "StartStream", service.GetStreamingActive());
            }

            // A command with a JSON payload needs the Newtonsoft protocol on both ends.
            await _backend.Command($"Command \"{streamer}\" Greet {{\"text\":\"hi\"}}");
            (string name, JObject payload) command;
            // Other commands are discarded; if Greet never arrives, command ends as its default
            // with a null payload, and the assertion below fails.
            while (commands.TryTake(out command, Timeout) && command.name != "Greet") { }
            Assert.Equal("hi", (string)command.payload?["text"]);
        }
        finally
        {
            await remote.StopAsync();
            service.Disconnect();
        }
    }
}
