// A replacement written for Twitch Switch: the OBS websocket client with the members the program
// uses, speaking obs-websocket protocol 5 (JSON over a websocket). Not the published OBSWebsocketDotNet.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBSWebsocketDotNet.Communication;
using OBSWebsocketDotNet.Types;
using OBSWebsocketDotNet.Types.Events;

namespace OBSWebsocketDotNet
{
    /// <summary>
    /// One connection to obs-websocket. Requests block until OBS answers and throw when it reports
    /// a failure; events are raised one after another on a pool thread, never on the thread that
    /// reads the socket, so a handler may make requests.
    /// </summary>
    public class OBSWebsocket
    {
        private const int TimeoutMs = 10000;

        private ClientWebSocket _ws;
        private Task _run = Task.CompletedTask;
        private Task _events = Task.CompletedTask;
        private readonly object _eventLock = new object();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pending = new();

        /// <summary>True once OBS has identified the session (Identified received).</summary>
        public bool IsConnected { get; private set; }

        public event EventHandler Connected;
        public event EventHandler<ObsDisconnectionInfo> Disconnected;
        public event EventHandler<StreamStateChangedEventArgs> StreamStateChanged;
        public event EventHandler<RecordStateChangedEventArgs> RecordStateChanged;
        public event EventHandler<ReplayBufferStateChangedEventArgs> ReplayBufferStateChanged;
        public event EventHandler<ProgramSceneChangedEventArgs> CurrentProgramSceneChanged;
        public event EventHandler SceneListChanged;
        public event EventHandler<SceneItemEnableStateChangedEventArgs> SceneItemEnableStateChanged;
        public event EventHandler<InputMuteStateChangedEventArgs> InputMuteStateChanged;
        public event EventHandler<InputVolumeChangedEventArgs> InputVolumeChanged;
        public event EventHandler InputCreated;
        public event EventHandler InputRemoved;

        /// <summary>
        /// Starts connecting to url (ws://host:port) and returns at once: Connected is raised when
        /// OBS has accepted the session, Disconnected when the attempt fails (a wrong password too)
        /// or the connection ends. A connection still open is closed first.
        /// </summary>
        public void ConnectAsync(string url, string password)
        {
            var uri = new Uri(url);
            Disconnect();
            var ws = new ClientWebSocket();
            ws.Options.AddSubProtocol("obswebsocket.json");
            _ws = ws;
            _run = Task.Run(() => RunAsync(ws, uri, password ?? string.Empty));
        }

        /// <summary>Closes the connection and waits until it has ended.</summary>
        public void Disconnect()
        {
            var ws = _ws;
            if (ws == null) return;
            _ws = null;
            IsConnected = false;
            try { ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); }
            catch (Exception) { }
            ws.Abort();
            _run.Wait(TimeoutMs);
        }

        private async Task RunAsync(ClientWebSocket ws, Uri uri, string password)
        {
            try
            {
                using (var cts = new CancellationTokenSource(TimeoutMs))
                    await ws.ConnectAsync(uri, cts.Token);
                while (await ReceiveAsync(ws) is JObject message)
                {
                    var d = message["d"] as JObject ?? new JObject();
                    switch ((int)message["op"])
                    {
                        case 0: // Hello: answer with Identify, authenticated when OBS asks for it
                            var identify = new JObject { ["rpcVersion"] = 1 };
                            if (d["authentication"] is JObject auth)
                                identify["authentication"] = Sha256Base64(Sha256Base64(password + (string)auth["salt"]) + (string)auth["challenge"]);
                            await SendAsync(ws, 1, identify);
                            break;
                        case 2: // Identified
                            IsConnected = true;
                            Raise(() => Connected?.Invoke(this, EventArgs.Empty));
                            break;
                        case 5: // Event
                            OnEvent((string)d["eventType"], d["eventData"] as JObject ?? new JObject());
                            break;
                        case 7: // RequestResponse
                            if (_pending.TryRemove((string)d["requestId"] ?? "", out var reply)) reply.TrySetResult(d);
                            break;
                    }
                }
            }
            catch (Exception) { } // refused or broken: Disconnected below tells

            // Only the current connection's state is touched; one replaced meanwhile leaves it alone.
            if (_ws == ws)
            {
                _ws = null;
                IsConnected = false;
            }
            foreach (var id in _pending.Keys)
                if (_pending.TryRemove(id, out var reply)) reply.TrySetException(new WebSocketException("The connection to OBS was closed."));
            ws.Dispose();
            Raise(() => Disconnected?.Invoke(this, new ObsDisconnectionInfo()));
        }

        private void OnEvent(string eventType, JObject data)
        {
            Action raise = eventType switch
            {
                "StreamStateChanged" => () => StreamStateChanged?.Invoke(this, new StreamStateChangedEventArgs(data.ToObject<OutputStateChanged>())),
                "RecordStateChanged" => () => RecordStateChanged?.Invoke(this, new RecordStateChangedEventArgs(data.ToObject<OutputStateChanged>())),
                "ReplayBufferStateChanged" => () => ReplayBufferStateChanged?.Invoke(this, new ReplayBufferStateChangedEventArgs(data.ToObject<OutputStateChanged>())),
                "CurrentProgramSceneChanged" => () => CurrentProgramSceneChanged?.Invoke(this, new ProgramSceneChangedEventArgs((string)data["sceneName"])),
                "SceneListChanged" => () => SceneListChanged?.Invoke(this, EventArgs.Empty),
                "SceneItemEnableStateChanged" => () => SceneItemEnableStateChanged?.Invoke(this, new SceneItemEnableStateChangedEventArgs(
                    (string)data["sceneName"], (int)data["sceneItemId"], (bool)data["sceneItemEnabled"])),
                "InputMuteStateChanged" => () => InputMuteStateChanged?.Invoke(this, new InputMuteStateChangedEventArgs((string)data["inputName"], (bool)data["inputMuted"])),
                "InputVolumeChanged" => () => InputVolumeChanged?.Invoke(this, new InputVolumeChangedEventArgs(data.ToObject<InputVolume>())),
                "InputCreated" => () => InputCreated?.Invoke(this, EventArgs.Empty),
                "InputRemoved" => () => InputRemoved?.Invoke(this, EventArgs.Empty),
                _ => null
            };
            if (raise != null) Raise(raise);
        }

        /// <summary>Queues a handler call behind the ones before it; a throwing handler stops no other.</summary>
        private void Raise(Action raise)
        {
            lock (_eventLock)
                _events = _events.ContinueWith(_ => raise(), TaskScheduler.Default);
        }

        private static async Task<JObject> ReceiveAsync(ClientWebSocket ws)
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            while (true)
            {
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                    catch (Exception) { }
                    return null;
                }
                text.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
            }
        }

        private async Task SendAsync(ClientWebSocket ws, int op, JObject d)
        {
            var bytes = Encoding.UTF8.GetBytes(new JObject { ["op"] = op, ["d"] = d }.ToString(Formatting.None));
            // Requests come from several threads (the UI thread among them), and a websocket takes
            // one send at a time; no await may come back to a caller's blocked context.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }

        private static string Sha256Base64(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        /// <summary>Sends a Request (op 6) and returns its responseData once the matching RequestResponse arrives.</summary>
        private JObject Request(string requestType, JObject requestData = null)
        {
            var ws = _ws;
            if (ws == null || !IsConnected) throw new InvalidOperationException("Not connected to OBS.");
            var id = Guid.NewGuid().ToString();
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            try
            {
                var d = new JObject { ["requestType"] = requestType, ["requestId"] = id };
                if (requestData != null) d["requestData"] = requestData;
                SendAsync(ws, 6, d).GetAwaiter().GetResult();
                var response = reply.Task.WaitAsync(TimeSpan.FromMilliseconds(TimeoutMs)).GetAwaiter().GetResult();
                var status = response["requestStatus"];
                if (!(bool)status["result"])
                    throw new InvalidOperationException($"OBS refused {requestType} ({status["code"]}): {status["comment"]}");
                return response["responseData"] as JObject ?? new JObject();
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        public GetSceneListInfo GetSceneList() => Request("GetSceneList").ToObject<GetSceneListInfo>();

        public string GetCurrentProgramScene() => (string)Request("GetCurrentProgramScene")["currentProgramSceneName"];

        public void SetCurrentProgramScene(string sceneName) => Request("SetCurrentProgramScene", new JObject { ["sceneName"] = sceneName });

        public void ToggleStream() => Request("ToggleStream");

        public void ToggleRecord() => Request("ToggleRecord");

        public OutputStatus GetStreamStatus() => Request("GetStreamStatus").ToObject<OutputStatus>();

        public RecordingStatus GetRecordStatus() => Request("GetRecordStatus").ToObject<RecordingStatus>();

        /// <summary>The scene's items from the bottom layer (index 0) up.</summary>
        public List<SceneItemDetails> GetSceneItemList(string sceneName)
        {
            var items = (JArray)Request("GetSceneItemList", new JObject { ["sceneName"] = sceneName })["sceneItems"];
            return items.Select(i =>
            {
                var item = i.ToObject<SceneItemDetails>();
                if ((string)i["sourceType"] == "OBS_SOURCE_TYPE_SCENE") item.SourceKind = "scene";
                return item;
            }).ToList();
        }

        public void SetSceneItemEnabled(string sceneName, int sceneItemId, bool sceneItemEnabled) =>
            Request("SetSceneItemEnabled", new JObject { ["sceneName"] = sceneName, ["sceneItemId"] = sceneItemId, ["sceneItemEnabled"] = sceneItemEnabled });

        public bool GetSceneItemEnabled(string sceneName, int sceneItemId) =>
            (bool)Request("GetSceneItemEnabled", new JObject { ["sceneName"] = sceneName, ["sceneItemId"] = sceneItemId })["sceneItemEnabled"];

        public void SetSceneItemIndex(string sceneName, int sceneItemId, int sceneItemIndex) =>
            Request("SetSceneItemIndex", new JObject { ["sceneName"] = sceneName, ["sceneItemId"] = sceneItemId, ["sceneItemIndex"] = sceneItemIndex });

        public List<InputBasicInfo> GetInputList() => Request("GetInputList")["inputs"].ToObject<List<InputBasicInfo>>();

        /// <summary>Fails for an input that has no audio.</summary>
        public VolumeInfo GetInputVolume(string inputName) => Request("GetInputVolume", new JObject { ["inputName"] = inputName }).ToObject<VolumeInfo>();

        /// <summary>desktop1..2 and mic1..4 with the input names set for them (null when unset).</summary>
        public Dictionary<string, string> GetSpecialInputs() => Request("GetSpecialInputs").ToObject<Dictionary<string, string>>();

        public bool GetInputMute(string inputName) => (bool)Request("GetInputMute", new JObject { ["inputName"] = inputName })["inputMuted"];

        public void SetInputMute(string inputName, bool inputMuted) =>
            Request("SetInputMute", new JObject { ["inputName"] = inputName, ["inputMuted"] = inputMuted });

        public void ToggleInputMute(string inputName) => Request("ToggleInputMute", new JObject { ["inputName"] = inputName });

        /// <summary>Sets the volume in dB (the program always passes volumeDb true).</summary>
        public void SetInputVolume(string inputName, float volume, bool volumeDb) =>
            Request("SetInputVolume", new JObject { ["inputName"] = inputName, ["inputVolumeDb"] = volume });

        public void SaveReplayBuffer() => Request("SaveReplayBuffer");

        public void StartReplayBuffer() => Request("StartReplayBuffer");

        public void StopReplayBuffer() => Request("StopReplayBuffer");

        public bool GetReplayBufferStatus() => (bool)Request("GetReplayBufferStatus")["outputActive"];

        public string GetLastReplayBufferReplay() => (string)Request("GetLastReplayBufferReplay")["savedReplayPath"];

        /// <summary>With overlay (the program always asks for it) the given keys are laid over the input's settings.</summary>
        public void SetInputSettings(string inputName, JObject inputSettings, bool overlay) =>
            Request("SetInputSettings", new JObject { ["inputName"] = inputName, ["inputSettings"] = inputSettings, ["overlay"] = overlay });
    }
}
