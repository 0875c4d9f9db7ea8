/*
 * Keeps a SignalR hub connection to a remote-control server that pairs controllers with this
 * streamer's OBS and Twitch channel. StartAsync builds the connection once and wires its reconnect
 * events and incoming command handlers. ConnectWithRetryAsync then retries with backoff until
 * connected, after which RegisterAndPushAsync registers under the streamer name and pushes access
 * settings plus a full state snapshot. After that, OBS events and settings changes push
 * incremental updates, while hub commands are checked against the Allow* settings before they
 * drive OBS or the Twitch Helix API and are re-announced through CommandReceived. The flags
 * _stopRequested and _connectGen are shared by start, restart, stop and the retry loops, and
 * decide whether a loop keeps retrying or gives way.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OBSWebsocketDotNet.Types.Events;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Twitch_Switch.Helper;
using Twitch_Switch.OBS;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Remote
{
    /// <summary>HubConnection to the public remote-control server.</summary>
    public class RemoteClient : IRemoteClient
    {
        // Fixed hub endpoint.
        public const string DefaultHubUrl = "https://remote-hub.example/hubapi/obs";
        /// <summary>
        /// Read again on each access, but the connection uses it only once, when StartAsync first
        /// builds _connection; later reads only feed the log line. A null, empty or whitespace
        /// result from ServerAddress.Backend falls back to DefaultHubUrl.
        /// </summary>
        private static string HubUrl
        {
            get
            {
                var custom = ServerAddress.Backend(DefaultHubUrl);
                return string.IsNullOrWhiteSpace(custom) ? DefaultHubUrl : custom;
            }
        }

        /// <summary>
        /// Created once by StartAsync and then reused across every stop, restart and reconnect; it
        /// is never replaced or set back to null, so the handlers attached to it stay in place.
        /// </summary>
        private HubConnection _connection;
        /// <summary>
        /// _lastStreaming and _lastRecording cache the latest output state, so
        /// ReportOutputStateRawAsync can send both flags even though each OBS event carries only
        /// one of them.
        /// </summary>
        private bool _lastStreaming;
        private bool _lastRecording;
        private readonly IObsService _obs;
        /// <summary>
        /// Name passed to the last successful Register call; RestartAsync unregisters it before
        /// stopping and then clears it, so a renamed streamer drops its old registration.
        /// </summary>
        private string _registeredAs;

        /// <summary>
        /// Raised with true on connect and reconnect and with false on reconnecting and close; the
        /// same value can be raised more than once in a row, for example when a retry loop finds
        /// the connection already Connected.
        /// </summary>
        public event Action<bool> ConnectionStateChanged;
        /// <summary>
        /// Carries the command name and a JObject payload, which is null for stream, record and
        /// Wake commands. It is raised after a remote command has been applied.
        /// </summary>
        public event Action<string, JObject> CommandReceived;
        /// <summary>
        /// Receives the message of each failed connect attempt and of a failed StopAsync.
        /// </summary>
        public event Action<string> ErrorOccurred;
        /// <summary>
        /// Raised with null after a successful Register to clear a shown error, and with a readable
        /// message when the hub rejects the name.
        /// </summary>
        public event Action<string> RegistrationFailed;  // e.g. "streamer name already in use"

        /// <summary>
        /// Last registration error from the hub (e.g. "streamer name already in use"), shown in UI.
        /// </summary>
        public string LastRegistrationError { get; private set; }

        /// <summary>
        /// Reports Disconnected until StartAsync has created the connection; each push method
        /// checks IsConnected first and returns without sending otherwise.
        /// </summary>
        public HubConnectionState State => _connection?.State ?? HubConnectionState.Disconnected;
        public bool IsConnected => State == HubConnectionState.Connected;

        /// <summary>
        /// Subscribes to OBS events and settings changes at construction, before any connection
        /// exists; handlers that fire early reach the IsConnected check in the report methods and
        /// send nothing.
        /// </summary>
        public RemoteClient(IObsService obs)
        {
            _obs = obs;

            // Mirror manual OBS changes to the paired controllers (push, no polling)
            _obs.ReplayBufferStateChanged += async active => await ReportReplayBufferStateAsync(active);
            _obs.CurrentSceneChanged += async (s, scene) => await ReportActiveSceneAsync(scene);
            // The stream event carries only the stream state, so the cached recording flag
            // supplies the other half; e.g. after a record-start event set _lastRecording to true,
            // a stream-stop event sends streaming false, recording true.
            _obs.StreamStateChanged += async (s, e) =>
            {
                // A null event or null output state counts as inactive.
                _lastStreaming = e?.OutputState?.IsActive ?? false;
                await ReportOutputStateRawAsync();
            };
            _obs.RecordStateChanged += async (s, e) =>
            {
                _lastRecording = e?.OutputState?.IsActive ?? false;
                await ReportOutputStateRawAsync();
            };

            // Push live audio changes directly (no polling)
            _obs.InputVolumeChanged += async (s, e) => await ReportAudioInputsAsync();
            _obs.InputMuteStateChanged += async (s, e) => await ReportAudioInputsAsync();

            // Apply password / enable changes live (no reconnect needed)
            Properties.Settings.Default.PropertyChanged += (s, e) =>
            {
                // A password change republishes access and kicks the connected controllers; a
                // RemoteAllowed change kicks only when access was turned off. The work runs on the
                // thread pool so the settings change notification is not held up by hub calls.
                if (e.PropertyName == nameof(Properties.Settings.RemotePassword))
                    Task.Run(async () => { await PushRemoteAccessAsync(); await KickControllersAsync(); });
                else if (e.PropertyName == nameof(Properties.Settings.RemoteAllowed))
                    Task.Run(async () =>
                    {
                        await PushRemoteAccessAsync();
                        // Read again inside the task, so the kick follows the value at the moment
                        // the task runs.
                        if (!Properties.Settings.Default.RemoteAllowed)
                            await KickControllersAsync();
                    });
                else if (e.PropertyName == nameof(Properties.Settings.RemoteStreamerName))
                    ScheduleRestart();             // new server name -> re-register
                else if (e.PropertyName == nameof(Properties.Settings.AllowChannelEdit)
                      || e.PropertyName == nameof(Properties.Settings.AllowRaid)
                      || e.PropertyName == nameof(Properties.Settings.AllowReplay)
                      || e.PropertyName == nameof(Properties.Settings.AllowStreamControl)
                      || e.PropertyName == nameof(Properties.Settings.AllowRecordControl))
                    Task.Run(() => ReportPermissionsAsync()); // live privilege update
            };
        }

        // Debounced restart: each rename change cancels the previous pending
        // restart and waits ~600ms (typing quiet period) before reconnecting.
        private readonly object _restartLock = new object();
        private CancellationTokenSource _restartCts;

        /// <summary>
        /// Cancelling the earlier token makes its pending Task.Delay throw TaskCanceledException,
        /// so only the last change in a burst reaches RestartAsync; e.g. edits at 0, 200 and 400 ms
        /// lead to one restart at about 1000 ms. The source is copied to a local inside the lock so
        /// the task keeps its own token even after a later call replaces _restartCts. Once
        /// RestartAsync has begun, a newer edit does not stop it; it schedules another restart.
        /// </summary>
        private void ScheduleRestart()
        {
            CancellationTokenSource cts;
            lock (_restartLock)
            {
                _restartCts?.Cancel();
                _restartCts = new CancellationTokenSource();
                cts = _restartCts;
            }
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(600, cts.Token);     // quiet period
                    await RestartAsync();
                }
                catch (TaskCanceledException) { /* superseded by a newer edit */ }
            });
        }

        /// <summary>
        /// With no connection yet this is simply a first start. Otherwise it unregisters the old
        /// name, stops the connection and reconnects, ignoring failures from Unregister and
        /// StopAsync so that a connection which is already dead still restarts.
        /// </summary>
        public async Task RestartAsync()
        {
            Logger.Log("Remote: restart requested (new streamer=" + Streamer + ")");

            // Disconnect / re-register / reconnect in the background — never block the UI.
            if (_connection == null)
            {
                await StartAsync();
                return;
            }

            // Suppress the automatic-reconnect loop while we intentionally restart.
            _stopRequested = true;
            // _stopRequested stays true only while unregistering and stopping, so a Closed handler
            // that runs during that time does not start ReconnectLoopAsync. The finally clears it
            // even on an exception and before ConnectWithRetryAsync, which would exit at once
            // while it is true.
            try
            {
                if (!string.IsNullOrWhiteSpace(_registeredAs))
                {
                    try { await _connection.InvokeAsync("Unregister", _registeredAs); }
                    catch (Exception) { }
                    _registeredAs = null;
                }
                try { await _connection.StopAsync(); }
                catch (Exception) { }
            }
            finally
            {
                _stopRequested = false;
            }

            // ConnectWithRetryAsync bumps _connectGen, so any retry loop still running from before
            // is superseded.
            await ConnectWithRetryAsync();
        }

        /// <summary>
        /// Registration name: the trimmed RemoteStreamerName, or the Username setting when that is
        /// blank, or "anonymous" when Username is null; e.g. "  Foo " gives "Foo". It is read on
        /// every call, so each push uses the current setting.
        /// </summary>
        private static string Streamer
        {
            get
            {
                var s = Properties.Settings.Default.RemoteStreamerName;
                return string.IsNullOrWhiteSpace(s) ? (Properties.Settings.Default.Username ?? "anonymous") : s.Trim();
            }
        }

        /// <summary>
        /// Stays set for the whole of StartAsync, including the awaited retry loop, so a second
        /// call returns immediately while the first is still retrying.
        /// </summary>
        private bool _starting;           // guard against concurrent StartAsync calls
        private bool _stopRequested;      // suppresses reconnecting
        /// <summary>
        /// Each ConnectWithRetryAsync takes a new value with Interlocked.Increment; a loop whose
        /// value no longer matches stops retrying.
        /// </summary>
        private int _connectGen;          // invalidates older backoff loops when re-started

        /// <summary>
        /// Returns at once if a start is already running or the connection is not Disconnected. It
        /// clears _stopRequested, so a start after StopAsync or after a rejected registration
        /// retries again. The connection is built and wired only on first use, so reconnect events
        /// and command handlers are never attached twice.
        /// </summary>
        public async Task StartAsync()
        {
            // Only start if a previous connection is not already Connected/Connecting
            if (_starting) return;                          // another caller is mid-start
            if (_connection != null && _connection.State != HubConnectionState.Disconnected) return;
            _starting = true;
            _stopRequested = false;

            try
            {
            if (_connection == null)
            {
                // Automatic reconnects use RemoteRetryPolicy, the same policy
                // ConnectWithRetryAsync uses for its own attempts; the Newtonsoft protocol lets
                // JObject arguments such as the Command payload deserialize.
                _connection = new HubConnectionBuilder()
                    .WithUrl(HubUrl)
                    .AddNewtonsoftJsonProtocol()
                    .WithAutomaticReconnect(new RemoteRetryPolicy())
                    .Build();

                _connection.Reconnecting += err =>
                {
                    Logger.Log("Remote: reconnecting " + err?.Message);
                    ConnectionStateChanged?.Invoke(false);
                    return Task.CompletedTask;
                };
                // A reconnect gets a new connection id, passed here as id, so Register and the
                // full snapshot are sent again.
                _connection.Reconnected += async id =>
                {
                    Logger.Log("Remote: reconnected " + id);
                    ConnectionStateChanged?.Invoke(true);
                    await RegisterAndPushAsync();
                };
                // Fires when automatic reconnect gives up or the connection is stopped; unless a
                // stop was requested, ReconnectLoopAsync waits and then starts a fresh retry loop.
                _connection.Closed += async err =>
                {
                    Logger.Log("Remote: closed " + err?.Message);
                    ConnectionStateChanged?.Invoke(false);
                    // automatic reconnect is best-effort; if it gave up, try again
                    if (!_stopRequested) await ReconnectLoopAsync();
                };

                // Command handlers are attached once, together with the connection.
                RegisterHandlers();
            }

                await ConnectWithRetryAsync();
            }
            finally
            {
                _starting = false;
            }
        }

        /// <summary>
        /// The loop ends on success, when _stopRequested is set, or when a newer call has bumped
        /// _connectGen. While the connection is Connecting or Reconnecting it polls every 500 ms
        /// instead of calling StartAsync, which the library rejects unless the state is
        /// Disconnected. When it sees Connected it only raises ConnectionStateChanged and does not
        /// register.
        /// </summary>
        private async Task ConnectWithRetryAsync()
        {
            // Retry until stopped or a newer start supersedes us.
            int gen = Interlocked.Increment(ref _connectGen);
            // A fresh policy and context for each loop, so the attempt count starts again at zero
            // on every start or restart.
            var policy = new RemoteRetryPolicy();
            var ctx = new RetryContext();

            while (!_stopRequested && gen == Volatile.Read(ref _connectGen))
            {
                // Another start() is already in flight — wait for it instead of racing.
                if (_connection.State != HubConnectionState.Disconnected)
                {
                    if (_connection.State == HubConnectionState.Connected)
                    {
                        ConnectionStateChanged?.Invoke(true);
                        return;
                    }
                    await Task.Delay(500);
                    continue;
                }

                try
                {
                    await _connection.StartAsync();
                    // If a newer loop began while StartAsync was awaited, this one stops without
                    // raising events or registering.
                    if (gen != Volatile.Read(ref _connectGen)) break;   // superseded mid-start

                    Logger.Log("Remote: connected to " + HubUrl);
                    ConnectionStateChanged?.Invoke(true);
                    await RegisterAndPushAsync();
                    break;
                }
                catch (Exception ex)
                {
                    if (gen != Volatile.Read(ref _connectGen)) return;  // superseded during failed start

                    Logger.Log($"Remote: start failed (attempt {ctx.PreviousRetryCount + 1}): {ex.Message}");
                    ErrorOccurred?.Invoke(ex.Message);

                    // The policy's delay for the current attempt count, with 2 minutes used when
                    // it returns null, so this loop never gives up on its own. The next context
                    // counts one more attempt and adds the delay to ElapsedTime, so the policy
                    // sees time spent waiting but not time spent inside failed StartAsync calls.
                    var delay = policy.NextRetryDelay(ctx) ?? TimeSpan.FromMinutes(2);
                    ctx = new RetryContext
                    {
                        PreviousRetryCount = ctx.PreviousRetryCount + 1,
                        ElapsedTime = ctx.ElapsedTime + delay,
                        RetryReason = ex
                    };
                    // The wait does not observe stop or supersession; both are checked only when
                    // the loop condition runs again.
                    await Task.Delay(delay);
                }
            }
        }

        /// <summary>
        /// A fixed 5-second pause after a close, then _stopRequested is checked again so a
        /// StopAsync during the pause still wins.
        /// </summary>
        private async Task ReconnectLoopAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (_stopRequested) return;
            await ConnectWithRetryAsync();
        }

        /// <summary>
        /// Sets _stopRequested before stopping so the Closed handler and any running retry loop end
        /// instead of reconnecting. Unlike RestartAsync it does not unregister the name. Stop
        /// errors go to ErrorOccurred rather than being thrown.
        /// </summary>
        public async Task StopAsync()
        {
            _stopRequested = true;
            if (_connection == null) return;
            try { await _connection.StopAsync(); }
            catch (Exception ex) { ErrorOccurred?.Invoke(ex.Message); }
        }

        // ---------------- Remote commands received from the server ----------------

        private void RegisterHandlers()
        {
            // Scene switching has no permission setting of its own and is applied as sent.
            _connection.On<string>("SetScene", scene =>
            {
                _obs.SetCurrentScene(scene);
                Raise("SetScene", new JObject { ["scene"] = scene });
            });
            // ToggleStream runs only when the live state is the opposite of the request, so a
            // repeated StartStream while live does nothing and never turns the stream off.
            // CommandReceived is raised only when OBS was toggled.
            _connection.On("StartStream", () =>
            {
                if (!Properties.Settings.Default.AllowStreamControl) return;
                if (!_obs.IsConnected || _obs.GetStreamingActive()) return;
                _obs.ToggleStream();
                Raise("StartStream", null);
            });
            _connection.On("StopStream", () =>
            {
                if (!Properties.Settings.Default.AllowStreamControl) return;
                if (!_obs.IsConnected || !_obs.GetStreamingActive()) return;
                _obs.ToggleStream();
                Raise("StopStream", null);
            });
            // Same guard pattern as the stream commands, keyed on AllowRecordControl and the
            // recording state.
            _connection.On("StartRecord", () =>
            {
                if (!Properties.Settings.Default.AllowRecordControl) return;
                if (!_obs.IsConnected || _obs.GetRecordingActive()) return;
                _obs.ToggleRecord();
                Raise("StartRecord", null);
            });
            _connection.On("StopRecord", () =>
            {
                if (!Properties.Settings.Default.AllowRecordControl) return;
                if (!_obs.IsConnected || !_obs.GetRecordingActive()) return;
                _obs.ToggleRecord();
                Raise("StopRecord", null);
            });
            // An empty scene name targets the current scene. Only the first item whose SourceName
            // matches exactly, with case, is changed. The source list is re-sent even when nothing
            // matched, so the controller's view resyncs.
            _connection.On<string, string, bool>("SetSourceEnabled", async (scene, source, enabled) =>
            {
                var targetScene = string.IsNullOrWhiteSpace(scene) ? _obs.GetCurrentScene() : scene;
                if (string.IsNullOrWhiteSpace(targetScene)) return;
                foreach (var item in _obs.GetSceneItems(targetScene))
                {
                    if (item.SourceName == source)
                    {
                        _obs.SetSceneItemEnabled(targetScene, item.ItemId, enabled);
                        break;
                    }
                }
                await ReportSourcesAsync(targetScene);
                Raise("SetSourceEnabled", new JObject { ["scene"] = targetScene, ["source"] = source, ["enabled"] = enabled });
            });
            // itemId and newIndex go straight to OBS; the refreshed list is sent back in reversed
            // order by ReportSourcesAsync.
            _connection.On<string, int, int>("SetSceneItemIndex", async (scene, itemId, newIndex) =>
            {
                var targetScene = string.IsNullOrWhiteSpace(scene) ? _obs.GetCurrentScene() : scene;
                if (string.IsNullOrWhiteSpace(targetScene)) return;
                _obs.SetSceneItemIndex(targetScene, itemId, newIndex);
                await ReportSourcesAsync(targetScene);
                ObsPageViewModel.Current?.RefreshSceneItems();   // reorder the local app too
                Raise("SetSceneItemIndex", new JObject { ["scene"] = targetScene, ["itemId"] = itemId, ["newIndex"] = newIndex });
            });
            // After the change the whole audio input list is re-sent, not just this input.
            _connection.On<string, bool>("SetMute", async (input, muted) =>
            {
                _obs.SetInputMute(input, muted);
                await ReportAudioInputsAsync();
                Raise("SetMute", new JObject { ["input"] = input, ["muted"] = muted });
            });
            // volumeDb is passed to OBS as a decibel value and echoed back in the payload.
            _connection.On<string, float>("SetInputVolume", async (input, volumeDb) =>
            {
                _obs.SetInputVolumeDb(input, volumeDb);
                await ReportAudioInputsAsync();
                Raise("SetInputVolume", new JObject { ["input"] = input, ["volumeDb"] = volumeDb });
            });

            // Controllers ask for a fresh snapshot (after picking another streamer).
            _connection.On("RequestSnapshot", async () => await PushSnapshotAsync());

            // Channel editing (title / category) from the paired controller
            _connection.On<string>("SetChannelTitle", async title =>
            {
                // The title goes in the second argument of UpdateChannel with an empty string in
                // the first, and SetChannelCategory swaps them. After the update the local UI is
                // refreshed and the channel info is re-sent. Any exception is swallowed, so the
                // controller gets no answer on failure.
                if (!Properties.Settings.Default.AllowChannelEdit) return;
                try
                {
                    await MainWindowViewModel.TwitchHelixApi.UpdateChannel("", title ?? "");
                    await RefreshLocalUiAsync();
                    await ReportChannelInfoAsync();
                    Raise("SetChannelTitle", new JObject { ["title"] = title });
                }
                catch (Exception) { }
            });
            _connection.On<string>("SetChannelCategory", async category =>
            {
                if (!Properties.Settings.Default.AllowChannelEdit) return;
                try
                {
                    await MainWindowViewModel.TwitchHelixApi.UpdateChannel(category ?? "", "");
                    await RefreshLocalUiAsync();
                    await ReportChannelInfoAsync();
                    Raise("SetChannelCategory", new JObject { ["category"] = category });
                }
                catch (Exception) { }
            });

            // Followed streams to raid (any logged-in viewer may ask; host needs AllowRaid).
            _connection.On<string, string>("RequestFollowedHosts", async (requestId, callerId) =>
            {
                // Every request gets a reply, which is an empty array when AllowRaid is off or the
                // Helix call fails; callerId and requestId are sent back so the reply can be
                // matched to its request.
                if (Properties.Settings.Default.AllowRaid)
                {
                    HostDto[] hosts;
                    try
                    {
                        var resp = await MainWindowViewModel.TwitchHelixApi.GetFollowedStreams();
                        // The {width} and {height} placeholders in the thumbnail template become
                        // 320 and 180; a null GameName becomes empty, and a null response yields
                        // an empty array.
                        hosts = resp?.Data?.Select(s => new HostDto
                        {
                            UserId = s.UserId,
                            UserName = s.UserName,
                            GameName = s.GameName ?? string.Empty,
                            ThumbnailUrl = (s.ThumbnailUrl ?? string.Empty).Replace("{width}", "320").Replace("{height}", "180"),
                            ViewerCount = s.ViewerCount
                        }).ToArray() ?? Array.Empty<HostDto>();
                    }
                    catch (Exception) { hosts = Array.Empty<HostDto>(); }
                    try { await _connection.InvokeAsync("ReportFollowedHosts", callerId, requestId, hosts); }
                    catch (Exception) { }
                }
                else
                {
                    try { await _connection.InvokeAsync("ReportFollowedHosts", callerId, requestId, Array.Empty<HostDto>()); }
                    catch (Exception) { }
                }
            });

            // Replay buffer start/stop
            _connection.On("StartReplayBuffer", () =>
            {
                // Unlike most commands these raise no CommandReceived; replay state reaches
                // controllers through the ReplayBufferStateChanged subscription made in the
                // constructor.
                if (!Properties.Settings.Default.AllowReplay) return;
                try { _obs.StartReplayBuffer(); } catch (Exception) { }
            });
            _connection.On("StopReplayBuffer", () =>
            {
                if (!Properties.Settings.Default.AllowReplay) return;
                try { _obs.StopReplayBuffer(); } catch (Exception) { }
            });

            // Mobile "show replay": save the buffer, play the clip in a media source,
            // and hide the source again after the requested duration.
            _connection.On<string, string, int>("ShowReplay", async (sceneName, sourceName, durationSec) =>
            {
                // Defaults are the current scene, a source named Replay and 30 seconds; the
                // duration is then clamped to 10..60, e.g. 0 becomes 30, 5 becomes 10 and 90
                // becomes 60.
                if (!Properties.Settings.Default.AllowReplay) return;
                try
                {
                    var scene = string.IsNullOrWhiteSpace(sceneName) ? _obs.GetCurrentScene() : sceneName;
                    if (string.IsNullOrWhiteSpace(scene)) return;
                    var src = string.IsNullOrWhiteSpace(sourceName) ? "Replay" : sourceName;
                    int duration = durationSec > 0 ? durationSec : 30;
                    duration = Math.Max(10, Math.Min(60, duration));

                    _obs.SaveReplayBuffer();
                    await Task.Delay(1500);             // give OBS time to write the clip
                    var path = _obs.GetLastReplayPath();
                    if (string.IsNullOrWhiteSpace(path)) return;

                    var items = _obs.GetSceneItems(scene);
                    // The source lookup ignores case, unlike SetSourceEnabled; the item's own
                    // SourceName is then used for the OBS calls and the payload.
                    var item = items.FirstOrDefault(i => string.Equals(i.SourceName, src, StringComparison.OrdinalIgnoreCase));
                    if (item == null) return; // source not present in this scene; nothing to play

                    _obs.SetMediaSourceFile(item.SourceName, path);
                    _obs.SetSceneItemEnabled(scene, item.ItemId, true);

                    Raise("ShowReplay", new JObject { ["scene"] = scene, ["source"] = item.SourceName, ["path"] = path, ["duration"] = duration });

                    // Hiding runs as a detached task so the handler returns at once; it uses the
                    // scene and item captured here and ignores any error from OBS.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(TimeSpan.FromSeconds(duration));
                        try { _obs.SetSceneItemEnabled(scene, item.ItemId, false); } catch (Exception) { }
                    });
                }
                catch (Exception) { }
            });

            // Start a Twitch raid to another channel (host side; requires AllowRaid).
            _connection.On<string>("StartRaid", async target =>
            {
                // An empty target skips the Helix call, but CommandReceived is still raised with
                // that target.
                if (!Properties.Settings.Default.AllowRaid) return;
                try
                {
                    if (!string.IsNullOrWhiteSpace(target))
                        await MainWindowViewModel.TwitchHelixApi.StartRaid(target);
                    Raise("StartRaid", new JObject { ["target"] = target });
                }
                catch (Exception) { }
            });

            // Create a stream marker / Twitch clip for the current stream. No extra
            // permission flag; answers back with Ack so the controller can show a toast.
            _connection.On<string>("CreateStreamMarker", async description =>
            {
                // Both outcomes send an Ack, carrying the exception message on failure, so the
                // controller gets a result while the hub is connected.
                try
                {
                    await MainWindowViewModel.TwitchHelixApi.CreateStreamMarker(description);
                    await AckAsync("CreateStreamMarker", true, "Marker created");
                }
                catch (Exception ex) { await AckAsync("CreateStreamMarker", false, ex.Message); }
            });
            // The duration is forwarded as received, with null as the second argument.
            _connection.On<float>("CreateClip", async duration =>
            {
                try
                {
                    await MainWindowViewModel.TwitchHelixApi.CreateClip(duration, null);
                    await AckAsync("CreateClip", true, "Clip created");
                }
                catch (Exception ex) { await AckAsync("CreateClip", false, ex.Message); }
            });

            // Remote category search (host-side, gated by the same AllowChannelEdit
            // permission as SetChannelCategory).
            _connection.On<string, string, string>("SearchCategories", async (query, requestId, callerId) =>
            {
                // Same reply pattern as RequestFollowedHosts: it always answers, with an empty
                // array on denial or failure. The arguments arrive as query, requestId, callerId,
                // while the reply sends callerId before requestId. Box art placeholders become 144
                // by 192.
                if (Properties.Settings.Default.AllowChannelEdit)
                {
                    CategoryDto[] items;
                    try
                    {
                        var resp = await MainWindowViewModel.TwitchHelixApi.SearchGames(query ?? "");
                        items = resp?.Games?.Select(g => new CategoryDto
                        {
                            Id = g.Id,
                            Name = g.Name,
                            BoxArtUrl = (g.BoxArtUrl ?? string.Empty).Replace("{width}", "144").Replace("{height}", "192")
                        }).ToArray() ?? Array.Empty<CategoryDto>();
                    }
                    catch (Exception) { items = Array.Empty<CategoryDto>(); }
                    try { await _connection.InvokeAsync("ReportCategoriesResult", callerId, requestId, items); }
                    catch (Exception) { }
                }
                else
                {
                    try { await _connection.InvokeAsync("ReportCategoriesResult", callerId, requestId, Array.Empty<CategoryDto>()); }
                    catch (Exception) { }
                }
            });

            // MacAddress holds Base64 text that is decoded to bytes for WakeOnLan; "0" is treated
            // like a blank value and ends the handler. Errors, including invalid Base64, go to
            // Error.NewError instead of being swallowed.
            _connection.On("Wake", () =>
            {
                if (Properties.Settings.Default.MacAddress == "0" || string.IsNullOrWhiteSpace(Properties.Settings.Default.MacAddress)) return;
                try
                {
                    ViewModels.OptionsPageViewModel.WakeOnLan(System.Convert.FromBase64String(Properties.Settings.Default.MacAddress));
                    Raise("Wake", null);
                }
                catch (Exception ex) { Error.NewError("Remote Wake", ex); }
            });

            // Generic passthrough: any name and payload the hub sends are raised unchanged, with
            // no permission check here.
            _connection.On<string, JObject>("Command", (name, payload) => Raise(name, payload));
        }

        /// <summary>
        /// Exceptions thrown by CommandReceived subscribers are swallowed so that a failing handler
        /// cannot break the hub callback.
        /// </summary>
        private void Raise(string name, JObject payload)
        {
            try { CommandReceived?.Invoke(name, payload); } catch (Exception) { }
        }

        /// <summary>
        /// Sends a per-command result back to the originating controller (toast feedback).
        /// Silent when not connected (best-effort, never throws).
        /// </summary>
        private async Task AckAsync(string command, bool success, string message)
        {
            if (!IsConnected) return;
            try { await _connection.InvokeAsync("Ack", Streamer, command, success, message); }
            catch (Exception) { }
        }

        /// <summary>
        /// Register comes first, then access settings, then the snapshot, all under the same name.
        /// On success the name is remembered and any earlier error is cleared. A HubException is
        /// treated as a rejection and stops the connection with _stopRequested set, so neither
        /// Closed nor the retry loop reconnects. Other exceptions are ignored.
        /// </summary>
        public async Task RegisterAndPushAsync()
        {
            if (!IsConnected) return;
            try
            {
                var name = Streamer;
                await _connection.InvokeAsync("Register", name);
                _registeredAs = name;                 // remember for Unregister
                LastRegistrationError = null;
                RegistrationFailed?.Invoke(null);      // clear any previous error
                await PushRemoteAccessAsync();
                await PushSnapshotAsync();
            }
            catch (HubException hx)
            {
                // Registration rejected by the server (e.g. streamer name already taken).
                var error = hx.Message?.Contains("streamer_name_taken") == true
                    ? "Server name already in use."
                    : hx.Message?.Contains("streamer_name_empty") == true
                        ? "Server name cannot be empty."
                        : "Register failed: " + hx.Message;

                // e.g. a hub message containing streamer_name_taken becomes "Server name already
                // in use."; messages matching neither code are prefixed with "Register failed: ".
                LastRegistrationError = error;
                RegistrationFailed?.Invoke(error);

                // Don't auto-reconnect endlessly on a hard rejection; stop so the user can fix the name.
                _stopRequested = true;
                try { await _connection.StopAsync(); } catch { /* connection may already be closed */ }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends the password, with null sent as empty, and the RemoteAllowed flag under the
        /// current name; it runs after Register and whenever either setting changes.
        /// </summary>
        public async Task PushRemoteAccessAsync()
        {
            if (!IsConnected) return;
            try
            {
                await _connection.InvokeAsync("SetRemoteAccess",
                    Streamer, Properties.Settings.Default.RemotePassword ?? "", Properties.Settings.Default.RemoteAllowed);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends KickControllers with the current name; it is used after a password change and when
        /// remote access is switched off.
        /// </summary>
        public async Task KickControllersAsync()
        {
            if (!IsConnected) return;
            try { await _connection.InvokeAsync("KickControllers", Streamer); }
            catch (Exception) { }
        }

        /// <summary>
        /// Scenes, sources and audio are sent only while OBS is connected and share one try, so a
        /// failure skips the rest of that group. Channel info, replay state, output state and
        /// permissions follow whether or not OBS is connected.
        /// </summary>
        public async Task PushSnapshotAsync()
        {
            if (!IsConnected) return;

            // OBS scenes / audio — only if OBS is connected
            if (_obs.IsConnected)
            {
                try
                {
                    var scenes = _obs.GetSceneNames().ToArray();
                    var active = _obs.GetCurrentScene();
                    // Sends the full scene list together with the active scene name; the active
                    // scene's sources follow when that name is not blank.
                    await _connection.InvokeAsync("ReportScenes", Streamer, scenes, active);
                    if (!string.IsNullOrWhiteSpace(active)) await ReportSourcesAsync(active);   // sources of the active scene
                    await ReportAudioInputsAsync();
                }
                catch (Exception) { }
            }

            // Channel info — independent of OBS
            await ReportChannelInfoAsync();

            // Replay-buffer state
            await ReportReplayBufferStateAsync(_obs.GetReplayBufferActive());

            // Stream/record output state
            await ReportOutputStateAsync();

            // Privilege flags
            await ReportPermissionsAsync();
        }

        public async Task ReportReplayBufferStateAsync(bool active)
        {
            if (!IsConnected) return;
            try { await _connection.InvokeAsync("ReportReplayBufferState", Streamer, active); }
            catch (Exception) { }
        }

        /// <summary>
        /// Queries OBS directly and refreshes the cached pair, so later single-flag updates from
        /// the event handlers start from current values.
        /// </summary>
        public async Task ReportOutputStateAsync()
        {
            if (!IsConnected) return;
            try
            {
                _lastStreaming = _obs.GetStreamingActive();
                _lastRecording = _obs.GetRecordingActive();
                await _connection.InvokeAsync("ReportOutputState", Streamer, _lastStreaming, _lastRecording);
            }
            catch (Exception) { }
        }

        // Push stream/record state from the OBS event handlers (event value already carries the
        // new state; _lastStreaming/_lastRecording were just refreshed by the handler).
        private async Task ReportOutputStateRawAsync()
        {
            if (!IsConnected) return;
            try { await _connection.InvokeAsync("ReportOutputState", Streamer, _lastStreaming, _lastRecording); }
            catch (Exception) { }
        }

        /// <summary>
        /// Reports the live permission flags to the server.
        /// </summary>
        public async Task ReportPermissionsAsync()
        {
            if (!IsConnected) return;
            try
            {
                // Five flags in a fixed order: channel edit, raid, replay, stream control, record
                // control. The constructor re-sends them whenever one of these settings changes.
                var s = Properties.Settings.Default;
                await _connection.InvokeAsync("ReportPermissions",
                    Streamer, s.AllowChannelEdit, s.AllowRaid, s.AllowReplay, s.AllowStreamControl, s.AllowRecordControl);
            }
            catch (Exception) { }
        }

        public async Task ReportChannelInfoAsync()
        {
            if (!IsConnected) return;
            try
            {
                // GetChannel is called with an empty string; only the first entry is used, and an
                // empty or null response sends nothing.
                var resp = await MainWindowViewModel.TwitchHelixApi.GetChannel("");
                if (resp?.Data == null || resp.Data.Length == 0) return;
                var ch = resp.Data[0];
                await ReportChannelInfoAsync(ch.Title, ch.GameName);
            }
            catch (Exception) { }
        }

        /// <summary>Refreshes the local UI fields after a remote channel edit.</summary>
        private static async Task RefreshLocalUiAsync()
        {
            // Dispatcher.Invoke moves the view-model writes onto the UI thread, since hub
            // callbacks arrive on other threads. Failures are swallowed so a remote edit still
            // goes on to report channel info.
            try
            {
                var resp = await MainWindowViewModel.TwitchHelixApi.GetChannel("");
                if (resp?.Data == null || resp.Data.Length == 0) return;
                var ch = resp.Data[0];
                App.Current?.Dispatcher?.Invoke(() =>
                {
                    // The dashboard title is replaced only when CanUpdateTitle is set and the new
                    // title is not blank; the status line always shows the title with the category
                    // in parentheses.
                    var dash = DashboardPageViewModel.Instance;
                    if (dash != null && dash.CanUpdateTitle && !string.IsNullOrWhiteSpace(ch.Title))
                        dash.Title = ch.Title;
                    var mw = MainWindowViewModel.Instance;
                    if (mw != null) mw.Status = $"- {ch.Title} ({ch.GameName})";
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The live flag comes from MainWindowViewModel.IsStreamLive and is false when no instance
        /// exists; a null title or category is sent as an empty string.
        /// </summary>
        public async Task ReportChannelInfoAsync(string title, string category)
        {
            if (!IsConnected) return;
            try
            {
                var live = MainWindowViewModel.Instance?.IsStreamLive ?? false; // gate the Stream tile
                await _connection.InvokeAsync("ReportChannelInfo", Streamer, title ?? "", category ?? "", live);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lightweight active-scene push from the app.
        /// </summary>
        public async Task ReportActiveSceneAsync(string scene)
        {
            // Blank scene names are dropped rather than sent.
            if (!IsConnected || string.IsNullOrWhiteSpace(scene)) return;
            try { await _connection.InvokeAsync("ReportActiveScene", Streamer, scene); }
            catch (Exception) { }
        }

        /// <summary>Lists sources of a scene (enabled state + itemId) so the remote dropdown shows them.</summary>
        public async Task ReportSourcesAsync(string scene)
        {
            // Each item's enabled state costs a separate OBS query; e.g. OBS items [A, B, C] go
            // out as [C, B, A].
            if (!IsConnected || string.IsNullOrWhiteSpace(scene)) return;
            try
            {
                // Sent in reverse of the OBS scene item order.
                var items = _obs.GetSceneItems(scene)
                    .AsEnumerable()
                    .Reverse()
                    .Select(it => new SceneSourceDto
                    {
                        Id = it.ItemId,
                        Name = it.SourceName,
                        Enabled = _obs.GetSceneItemEnabled(scene, it.ItemId)
                    }).ToArray();
                await _connection.InvokeAsync("ReportSources", Streamer, scene, items);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mute and volume are queried for each input, two OBS calls per input, and the whole list
        /// is re-sent on any single change.
        /// </summary>
        public async Task ReportAudioInputsAsync()
        {
            if (!IsConnected) return;
            try
            {
                var inputs = _obs.GetAudioInputs()
                    .Select(i => new AudioInputDto
                    {
                        Name = i.InputName,
                        Muted = _obs.GetInputMute(i.InputName),
                        VolumeDb = _obs.GetInputVolumeDb(i.InputName)
                    }).ToArray();
                await _connection.InvokeAsync("ReportAudioInputs", Streamer, inputs);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Payload shapes serialized with Newtonsoft for hub calls; the property names form the
        /// wire format, so renaming one changes what the server receives.
        /// </summary>
        public class SceneSourceDto
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public bool Enabled { get; set; }
        }
        public class AudioInputDto
        {
            public string Name { get; set; }
            public bool Muted { get; set; }
            /// <summary>
            /// Decibel value as read from OBS through GetInputVolumeDb.
            /// </summary>
            public float VolumeDb { get; set; }
        }
        // Mirrors the server's CategoryDto for remote category search.
        public class CategoryDto
        {
            public string Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Placeholders are already filled in by SearchCategories before the value is sent.
            /// </summary>
            public string BoxArtUrl { get; set; }
        }
        // Mirrors the server's HostDto — a followed stream a host can raid to.
        public class HostDto
        {
            public string UserId { get; set; }
            public string UserName { get; set; }
            public string GameName { get; set; }
            /// <summary>
            /// Already sized to 320 by 180 by RequestFollowedHosts, where it is never null.
            /// </summary>
            public string ThumbnailUrl { get; set; }
            public int ViewerCount { get; set; }
        }
    }
}
