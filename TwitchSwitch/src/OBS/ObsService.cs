/*
 * Wraps a single OBSWebsocket client to drive OBS over its websocket protocol: connecting,
 * switching scenes, toggling stream, recording and replay buffer, showing or hiding scene items,
 * and reading or changing input mute and volume. The constructor subscribes once to the client's
 * events and re-raises them with this service as sender, so callers get scene, item and audio
 * changes as plain tuples, strings or bools. Every request other than connecting checks
 * IsConnected first and returns an empty list, null, false, 0f or an empty string when offline.
 * Failures are caught and passed on as a message through ErrorOccurred instead of being thrown.
 */
using Newtonsoft.Json.Linq;
using OBSWebsocketDotNet;
using OBSWebsocketDotNet.Communication;
using OBSWebsocketDotNet.Types;
using OBSWebsocketDotNet.Types.Events;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Twitch_Switch.OBS
{
    public class ObsService : IObsService
    {
        /// <summary>
        /// Raised with true or false from the client's Connected and Disconnected events, so it
        /// reports the real connection outcome after ConnectAsync or Disconnect.
        /// </summary>
        public event EventHandler<bool> ConnectionStateChanged;
        /// <summary>
        /// Carries only the exception message; the exception itself and the name of the failing
        /// call are not passed on.
        /// </summary>
        public event EventHandler<string> ErrorOccurred;

        public event EventHandler<StreamStateChangedEventArgs> StreamStateChanged;
        public event EventHandler<RecordStateChangedEventArgs> RecordStateChanged;
        public event EventHandler<string> CurrentSceneChanged;
        public event EventHandler SceneListChanged;
        public event EventHandler<(string sceneName, int itemId, bool enabled)> SceneItemEnableStateChanged;
        public event EventHandler<(string inputName, bool muted)> InputMuteStateChanged;
        public event EventHandler<(string inputName, float volumeDb)> InputVolumeChanged;
        public event EventHandler AudioInputsChanged;
        /// <summary>
        /// Unlike the other events this is an Action with no sender; it receives false when OBS
        /// reports no output state.
        /// </summary>
        public event Action<bool> ReplayBufferStateChanged;

        /// <summary>
        /// Read live from the client on each access rather than tracked from the connection events.
        /// </summary>
        public bool IsConnected => _obs.IsConnected;

        /// <summary>
        /// The one client this service owns, created with the service; every request and every
        /// re-raised event goes through it.
        /// </summary>
        private readonly OBSWebsocket _obs = new OBSWebsocket();
        public ObsService()
        {
            _obs.Connected += (s, e) => RaiseConn(true);
            _obs.Disconnected += (s, e) => RaiseConn(false);

            _obs.StreamStateChanged += (s, e) => StreamStateChanged?.Invoke(this, e);
            _obs.RecordStateChanged += (s, e) => RecordStateChanged?.Invoke(this, e);
            _obs.CurrentProgramSceneChanged += (s, e) => CurrentSceneChanged?.Invoke(this, e.SceneName);
            _obs.SceneListChanged += (s, e) => SceneListChanged?.Invoke(this, EventArgs.Empty);
            _obs.SceneItemEnableStateChanged += (s, e) => SceneItemEnableStateChanged?.Invoke(this, (e.SceneName, e.SceneItemId, e.SceneItemEnabled));
            _obs.InputMuteStateChanged += (s, e) => InputMuteStateChanged?.Invoke(this, (e.InputName, e.InputMuted));
            // Volume events with a null payload are dropped; the dB value is narrowed to float to
            // fit the tuple.
            _obs.InputVolumeChanged += (s, e) => {
                var vol = e?.Volume;
                if (vol == null) return;
                InputVolumeChanged?.Invoke(this, (vol.InputName, (float)vol.InputVolumeDb));
            };
            _obs.InputCreated += (s, e) => AudioInputsChanged?.Invoke(this, EventArgs.Empty);
            _obs.InputRemoved += (s, e) => AudioInputsChanged?.Invoke(this, EventArgs.Empty);

            _obs.ReplayBufferStateChanged += (s, e) => ReplayBufferStateChanged?.Invoke(e.OutputState?.IsActive ?? false);
        }

        private void RaiseConn(bool connected) => ConnectionStateChanged?.Invoke(this, connected);

        /// <summary>
        /// The connect call runs inside a thread-pool task, so the returned task only means the
        /// request was issued; whether OBS accepted host, port and password arrives later through
        /// ConnectionStateChanged.
        /// </summary>
        public Task ConnectAsync(string host, int port, string password)
        {
            return Task.Run(() =>
            {
                try
                {
                    // An open connection is closed first, so a second call with other settings
                    // replaces it.
                    if (_obs.IsConnected)
                    {
                        _obs.Disconnect();
                    }
                    string url = $"ws://{host}:{port}";
                    _obs.ConnectAsync(url, password ?? string.Empty);
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, ex.Message);
                }
            });
        }

        public void Disconnect()
        {
            try
            {
                if (_obs.IsConnected)
                {
                    _obs.Disconnect();
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }

        public List<string> GetSceneNames()
        {
            // Offline, an empty list is returned rather than null, so callers can enumerate the
            // result directly.
            if (!_obs.IsConnected) return new List<string>();
            try
            {
                var items = _obs.GetSceneList();
                return items.Scenes.Select(s => s.Name).ToList();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return new List<string>();
            }
        }

        public string GetCurrentScene()
        {
            if (!_obs.IsConnected) return null;
            try
            {
                return _obs.GetCurrentProgramScene();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return null;
            }
        }

        public void SetCurrentScene(string sceneName)
        {
            // A blank scene name is ignored without raising ErrorOccurred.
            if (!_obs.IsConnected || string.IsNullOrWhiteSpace(sceneName)) return;
            try
            {
                _obs.SetCurrentProgramScene(sceneName);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }

        public void ToggleStream()
        {
            if (!_obs.IsConnected) return;
            try
            {
                _obs.ToggleStream();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }

        public void ToggleRecord()
        {
            if (!_obs.IsConnected) return;
            try
            {
                _obs.ToggleRecord();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }

        public bool GetStreamingActive()
        {
            if (!_obs.IsConnected) return false;
            try
            {
                var status = _obs.GetStreamStatus();
                return status.IsActive;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return false;
            }
        }

        public bool GetRecordingActive()
        {
            if (!_obs.IsConnected) return false;
            try
            {
                var status = _obs.GetRecordStatus();
                // A paused recording counts as inactive: IsRecording true with IsRecordingPaused
                // true gives false; only a running, unpaused recording gives true.
                return status.IsRecording && !status.IsRecordingPaused;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return false;
            }
        }
 
        public List<SceneItemDetails> GetSceneItems(string sceneName)
        {
            if (!_obs.IsConnected || string.IsNullOrWhiteSpace(sceneName)) return new List<SceneItemDetails>();
            try
            {
                return _obs.GetSceneItemList(sceneName);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return new List<SceneItemDetails>();
            }
        }

        public void SetSceneItemEnabled(string sceneName, int itemId, bool enabled)
        {
            if (!_obs.IsConnected) return;
            try
            {
                _obs.SetSceneItemEnabled(sceneName, itemId, enabled);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }

        /// <summary>
        /// A false result means hidden, offline or unreadable; the caller cannot tell these apart
        /// from the value.
        /// </summary>
        public bool GetSceneItemEnabled(string sceneName, int itemId)
        {
            if (!_obs.IsConnected) return false;
            try { return _obs.GetSceneItemEnabled(sceneName, itemId); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); return false; }
        }

        public void SetSceneItemIndex(string sceneName, int itemId, int index)
        {
            if (!_obs.IsConnected) return;
            try { _obs.SetSceneItemIndex(sceneName, itemId, index); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); }
        }

        // Nur die Audio Inputs zurückgeben, die tatsächlich im Mixer als Special Input oder als sichtbare Szenenquelle geführt werden.
        public List<InputBasicInfo> GetAudioInputs()
        {
            if (!_obs.IsConnected) return new List<InputBasicInfo>();
            try
            {
                // 1) Alle Inputs holen, die eine Volume haben (Mic/Aux, Desktop Audio usw.)
                var all = _obs.GetInputList();
                // Step one keeps inputs whose volume can be read; an input whose volume request
                // throws is treated as having no audio and left out.
                var audio = new List<InputBasicInfo>();
                foreach (var i in all)
                {
                    if (string.IsNullOrEmpty(i.InputName)) continue;
                    try
                    {
                        _ = _obs.GetInputVolume(i.InputName); // nagelt Audiofähigkeit
                        audio.Add(i);
                    }
                    catch { }
                }

                // 2) Whitelist: OBS "Special Inputs" (Mic/Aux1..4, Desktop1..4) + sichtbare Audioquellen in der aktuellen Programm-Szene (inkl. Unterszenen)
                var visible = new HashSet<string>(StringComparer.Ordinal);

                // 2a) Special Inputs (entspricht Menü Bearbeiten -> Erweiterte Audioeigenschaften)
                try
                {
                    // Only the values, the input names, are used; empty values are skipped.
                    var specials = _obs.GetSpecialInputs();
                    if (specials != null)
                    {
                        foreach (var kv in specials)
                        {
                            if (!string.IsNullOrEmpty(kv.Value)) visible.Add(kv.Value);
                        }
                    }
                }
                catch { }

                // 2b) Sichtbare Quellen in der aktuellen Szene, inkl. verschachtelter Szenen
                try
                {
                    // Steps 2a and 2b each have their own catch, so if one fails the names from
                    // the other still count; if both fail nothing passes the filter and the result
                    // is empty. Only the current program scene is walked, so sources used only in
                    // other scenes are excluded unless they are special inputs.
                    var sceneName = _obs.GetCurrentProgramScene();
                    if (!string.IsNullOrWhiteSpace(sceneName))
                    {
                        CollectAudioSceneItems(sceneName, visible, new HashSet<string>(StringComparer.Ordinal));
                    }
                }
                catch { }

                // Keeps audio-capable inputs whose names were found in either step, matched
                // case-sensitively; for example a special desktop input passes, while a microphone
                // placed only as a hidden scene item does not.
                return audio.Where(i => visible.Contains(i.InputName)).ToList();
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return new List<InputBasicInfo>();
            }
        }

        /// <summary>
        /// Walks a scene's items depth-first, adding the source name of every enabled item to sink
        /// and descending into items whose source kind is scene; visited holds scene names already
        /// walked and is shared across the whole recursion.
        /// </summary>
        private void CollectAudioSceneItems(string sceneName, HashSet<string> sink, HashSet<string> visited)
        {
            // An already walked scene is skipped, which stops endless recursion when scenes
            // contain each other (A holds B, B holds A) and avoids walking a shared nested scene
            // twice.
            if (!visited.Add(sceneName)) return;

            List<SceneItemDetails> items;
            // A scene whose item list cannot be read contributes nothing, and the caller carries
            // on with its remaining items.
            try { items = _obs.GetSceneItemList(sceneName); }
            catch { return; }

            foreach (var it in items)
            {
                if (string.IsNullOrEmpty(it.SourceName)) continue;

                bool enabled;
                // If the enabled state cannot be read, the item is treated as hidden.
                try { enabled = _obs.GetSceneItemEnabled(sceneName, it.ItemId); }
                catch { enabled = false; }

                if (!enabled) continue; // ausgeblendete Szenenelemente im Mixer anzuzeigen war verwirrend

                sink.Add(it.SourceName);

                // Verschachtelte Szenen rekursiv auflösen
                if (string.Equals(it.SourceKind, "scene", StringComparison.OrdinalIgnoreCase))
                {
                    // A hidden nested scene is never reached, so none of its sources count even if
                    // they are enabled inside it.
                    CollectAudioSceneItems(it.SourceName, sink, visited);
                }
            }
        }

        public bool GetInputMute(string inputName)
        {
            if (!_obs.IsConnected) return false;
            try { return _obs.GetInputMute(inputName); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); return false; }
        }

        public void SetInputMute(string inputName, bool muted)
        {
            if (!_obs.IsConnected) return;
            try { _obs.SetInputMute(inputName, muted); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); }
        }

        public void ToggleInputMute(string inputName)
        {
            if (!_obs.IsConnected) return;
            try { _obs.ToggleInputMute(inputName); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); }
        }

        public float GetInputVolumeDb(string inputName)
        {
            // Blank names, offline state and errors give 0f, the same value as a real 0 dB
            // reading.
            if (!_obs.IsConnected || string.IsNullOrWhiteSpace(inputName)) return 0f;
            try
            {
                var vol = _obs.GetInputVolume(inputName);
                return (float)vol.VolumeDb;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return 0f;
            }
        }

        public void SetInputVolumeDb(string inputName, float volumeDb)
        {
            if (!_obs.IsConnected || string.IsNullOrWhiteSpace(inputName)) return;
            try
            {
                // OBS akzeptiert entweder dB oder Multiplier. Hier dB.
                _obs.SetInputVolume(inputName, volumeDb, true);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }

        public void SaveReplayBuffer()
        {
            if (!_obs.IsConnected) return;
            try { _obs.SaveReplayBuffer(); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); }
        }

        public void StartReplayBuffer()
        {
            if (!_obs.IsConnected) return;
            try { _obs.StartReplayBuffer(); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); }
        }

        public void StopReplayBuffer()
        {
            if (!_obs.IsConnected) return;
            try { _obs.StopReplayBuffer(); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); }
        }

        /// <summary>
        /// Returns the active flag the client reports for the replay buffer, false when offline or
        /// on error.
        /// </summary>
        public bool GetReplayBufferActive()
        {
            if (!_obs.IsConnected) return false;
            try { return _obs.GetReplayBufferStatus(); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); return false; }
        }

        public string GetLastReplayPath()
        {
            if (!_obs.IsConnected) return string.Empty;
            // A missing path from OBS, offline state and errors all give an empty string, never
            // null.
            try { return _obs.GetLastReplayBufferReplay() ?? string.Empty; }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex.Message); return string.Empty; }
        }

        public void SetMediaSourceFile(string sourceName, string filePath)
        {
            // Points a media source at a local file; nothing happens if either the source name or
            // the path is blank.
            if (!_obs.IsConnected || string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(filePath)) return;
            try
            {
                var settings = new JObject
                {
                    ["local_file"] = filePath,
                    ["is_local_file"] = true
                };
                // With overlay true only these two keys change and the source's other settings
                // stay as they are.
                _obs.SetInputSettings(sourceName, settings, true);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }
    }
}
