using System.Collections.Concurrent;
using ObsStandIn;
using Twitch_Switch.OBS;
using Xunit;

namespace TwitchSwitch.Tests.Obs;

/// <summary>
/// The OBS page's jobs through the program's ObsService and the OBSWebsocketDotNet replacement,
/// against the OBS stand-in on a free 127.0.0.1 port.
/// </summary>
public sealed class ObsServiceTests : IDisposable
{
    private const string Password = "secret";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly ObsServer _obs = new(Password);
    private readonly ObsService _service = new();
    private readonly BlockingCollection<bool> _connection = new();

    /// <summary>
    /// Every connect, refused connect and disconnect adds one value here. Connect and the
    /// disconnect check each take exactly one, so the values are read in the order the events came.
    /// </summary>
    public ObsServiceTests() => _service.ConnectionStateChanged += (_, connected) => _connection.Add(connected);

    public void Dispose()
    {
        _service.Disconnect();
        _obs.Dispose();
    }

    private static T Next<T>(BlockingCollection<T> seen)
    {
        Assert.True(seen.TryTake(out var item, Timeout), "the event did not come");
        return item;
    }

    private bool Connect(string password)
    {
        // Wait blocks until the attempt ends; the true or false result is then read from the
        // ConnectionStateChanged event, not from the task.
        _service.ConnectAsync("127.0.0.1", _obs.Port, password).Wait();
        return Next(_connection);
    }

    [Fact]
    public void ConnectsOnlyWithTheRightPassword()
    {
        // A wrong password still raises the event, carrying false.
        Assert.False(Connect("wrong"));
        Assert.False(_service.IsConnected);

        Assert.True(Connect(Password));
        Assert.True(_service.IsConnected);

        _service.Disconnect();
        Assert.False(Next(_connection));
        // Disconnected, requests are not sent and read as empty.
        Assert.Empty(_service.GetSceneNames());
    }

    [Fact]
    public void ListsAndSwitchesScenes()
    {
        Assert.True(Connect(Password));
        var changed = new BlockingCollection<string>();
        var errors = new BlockingCollection<string>();
        _service.CurrentSceneChanged += (_, scene) => changed.Add(scene);
        _service.ErrorOccurred += (_, message) => errors.Add(message);

        Assert.Equal(new[] { "Game", "Overlay", "Just Chatting" }, _service.GetSceneNames());
        Assert.Equal("Game", _service.GetCurrentScene());

        _service.SetCurrentScene("Just Chatting");
        Assert.Equal("Just Chatting", Next(changed));
        Assert.Equal("Just Chatting", _service.GetCurrentScene());

        // OBS refuses a scene it does not have; the service reports that instead of throwing.
        _service.SetCurrentScene("Missing");
        Assert.Contains("Missing", Next(errors));
        Assert.Equal("Just Chatting", _service.GetCurrentScene());
    }

    [Fact]
    public void TogglesAndReordersSceneItems()
    {
        Assert.True(Connect(Password));
        var toggled = new BlockingCollection<(string sceneName, int itemId, bool enabled)>();
        _service.SceneItemEnableStateChanged += (_, e) => toggled.Add(e);

        var items = _service.GetSceneItems("Game");
        Assert.Equal(new[] { "Game Capture", "Webcam", "Music", "Alert", "Overlay" }, items.Select(i => i.SourceName));
        // Item ids come from OBS, so the webcam's id is taken from the listed items rather than
        // assumed.
        var webcam = items[1].ItemId;

        _service.SetSceneItemEnabled("Game", webcam, false);
        Assert.Equal(("Game", webcam, false), Next(toggled));
        Assert.False(_service.GetSceneItemEnabled("Game", webcam));

        // Index 0 is the bottom layer; the page turns its list position into this index.
        _service.SetSceneItemIndex("Game", webcam, 4);
        // With five items, index 4 is the top. Moving the webcam there from index 1 shifts Music,
        // Alert and Overlay down from 2, 3 and 4 to 1, 2 and 3.
        Assert.Equal(new[] { "Game Capture", "Music", "Alert", "Overlay", "Webcam" }, _service.GetSceneItems("Game").Select(i => i.SourceName));
    }

    [Fact]
    public void ListsMutesAndSetsTheVolumeOfAudioInputs()
    {
        Assert.True(Connect(Password));
        var muted = new BlockingCollection<(string inputName, bool muted)>();
        var volume = new BlockingCollection<(string inputName, float volumeDb)>();
        _service.InputMuteStateChanged += (_, e) => muted.Add(e);
        _service.InputVolumeChanged += (_, e) => volume.Add(e);

        // The special inputs and the enabled audio sources of the program scene and the scenes in
        // it; not the game capture (no audio) nor the hidden Alert.
        Assert.Equal(new[] { "Desktop Audio", "Mic/Aux", "Music", "Chat" }, _service.GetAudioInputs().Select(i => i.InputName));

        // SetInputMute sets an explicit state and ToggleInputMute flips the current one. Both
        // raise InputMuteStateChanged with the new state.
        _service.SetInputMute("Mic/Aux", true);
        Assert.Equal(("Mic/Aux", true), Next(muted));
        Assert.True(_service.GetInputMute("Mic/Aux"));
        _service.ToggleInputMute("Mic/Aux");
        Assert.Equal(("Mic/Aux", false), Next(muted));
        Assert.False(_service.GetInputMute("Mic/Aux"));

        // The volume is given in decibels, and the same float comes back both in the event and
        // from GetInputVolumeDb.
        _service.SetInputVolumeDb("Music", -12.5f);
        Assert.Equal(("Music", -12.5f), Next(volume));
        Assert.Equal(-12.5f, _service.GetInputVolumeDb("Music"));
    }

    [Fact]
    public void StartsAndStopsStreamingAndRecording()
    {
        Assert.True(Connect(Password));
        var streaming = new BlockingCollection<bool>();
        var recording = new BlockingCollection<bool>();
        _service.StreamStateChanged += (_, e) => streaming.Add(e.OutputState.IsActive);
        _service.RecordStateChanged += (_, e) => recording.Add(e.OutputState.IsActive);

        // Each toggle flips the output, and the event carries the new IsActive value, so two
        // toggles turn streaming on and then off.
        _service.ToggleStream();
        Assert.True(Next(streaming));
        Assert.True(_service.GetStreamingActive());
        _service.ToggleStream();
        Assert.False(Next(streaming));
        Assert.False(_service.GetStreamingActive());

        // Recording is switched separately from streaming and reports through its own
        // RecordStateChanged event.
        _service.ToggleRecord();
        Assert.True(Next(recording));
        Assert.True(_service.GetRecordingActive());
    }
}
