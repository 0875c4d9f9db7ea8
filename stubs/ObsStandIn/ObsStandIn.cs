// A stand-in for OBS Studio, written for Twitch Switch's tests and tries; it is not OBS and shows
// nothing. A small obs-websocket 5 server on 127.0.0.1 and localhost that keeps a few scenes, scene items and
// inputs and the stream, record and replay buffer states in memory, answers the requests Twitch
// Switch sends from that state, changes it on the set/toggle requests and sends the matching events.
// With a password set it checks the Identify authentication as OBS does (closing with 4009).
// Start: dotnet run --project stubs/ObsStandIn -- [port] [password]   (defaults: 4455, no password)
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObsStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 4455;
        var password = args.Length > 1 ? args[1] : "";
        using var obs = new ObsServer(password, port);
        Console.WriteLine($"OBS stand-in on ws://127.0.0.1:{obs.Port} ({(password == "" ? "no password" : "password set")}); Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}

public sealed class ObsServer : IDisposable
{
    private sealed class Input { public string Kind; public bool Audio; public bool Muted; public double VolumeDb; public JObject Settings = new(); }
    private sealed class Item { public int Id; public string Source; public bool Enabled; }
    private sealed class Scene { public string Name; public List<Item> Items = new(); } // Items from the bottom layer (index 0) up
    private sealed class Session { public WebSocket Socket; public bool Identified; public SemaphoreSlim SendLock = new(1, 1); }
    private sealed class RequestFailed(int code, string message) : Exception(message) { public int Code { get; } = code; }

    private readonly HttpListener _listener = new();
    private readonly string _password;
    private readonly object _lock = new(); // guards the state below and the session list
    private readonly List<Session> _sessions = new();
    private readonly List<Scene> _scenes = new();
    private readonly Dictionary<string, Input> _inputs = new();
    private readonly Dictionary<string, string> _special = new() { ["desktop1"] = "Desktop Audio", ["desktop2"] = null, ["mic1"] = "Mic/Aux", ["mic2"] = null, ["mic3"] = null, ["mic4"] = null };
    private string _program = "Game";
    private bool _streaming, _recording, _replayBuffer;
    private string _lastReplay;
    private int _nextItemId = 1;

    public int Port { get; }

    /// <summary>Starts listening; port 0 takes a free port (see Port).</summary>
    public ObsServer(string password = "", int port = 0)
    {
        _password = password ?? "";
        AddInput("Desktop Audio", "wasapi_output_capture", true);
        AddInput("Mic/Aux", "wasapi_input_capture", true);
        AddInput("Game Capture", "game_capture", false);
        AddInput("Webcam", "dshow_input", false);
        AddInput("Music", "ffmpeg_source", true);
        AddInput("Alert", "ffmpeg_source", true);
        AddInput("Chat", "browser_source", true);
        AddScene("Game", ("Game Capture", true), ("Webcam", true), ("Music", true), ("Alert", false), ("Overlay", true));
        AddScene("Overlay", ("Chat", true));
        AddScene("Just Chatting", ("Webcam", true), ("Music", true));

        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = AcceptAsync();
    }

    private void AddInput(string name, string kind, bool audio) => _inputs[name] = new Input { Kind = kind, Audio = audio };

    private void AddScene(string name, params (string Source, bool Enabled)[] items) =>
        _scenes.Add(new Scene { Name = name, Items = items.Select(i => new Item { Id = _nextItemId++, Source = i.Source, Enabled = i.Enabled }).ToList() });

    public void Dispose()
    {
        _listener.Close();
        lock (_lock) foreach (var session in _sessions) session.Socket.Abort();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            _ = ServeAsync(context);
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        // Any requested subprotocol is answered with obswebsocket.json, unlike obs-websocket,
        // which also offers obswebsocket.msgpack, so a client asking only for msgpack still gets
        // JSON.
        var protocol = context.Request.Headers["Sec-WebSocket-Protocol"] != null ? "obswebsocket.json" : null;
        var session = new Session { Socket = (await context.AcceptWebSocketAsync(protocol)).WebSocket };
        lock (_lock) _sessions.Add(session);
        try
        {
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var hello = new JObject { ["obsWebSocketVersion"] = "5.0.0", ["rpcVersion"] = 1 };
            if (_password != "") hello["authentication"] = new JObject { ["challenge"] = challenge, ["salt"] = salt };
            await SendAsync(session, 0, hello);

            while (await ReceiveAsync(session.Socket) is JObject message)
            {
                var d = message["d"] as JObject ?? new JObject();
                var op = (int?)message["op"];
                // The Identify's eventSubscriptions field is ignored, so every identified client
                // gets every event. Reidentify (op 3) and RequestBatch (op 8), which obs-websocket
                // accepts, end in the 4006 close below.
                if (op == 1 && !session.Identified)
                {
                    if (_password != "" && (string)d["authentication"] != Sha256Base64(Sha256Base64(_password + salt) + challenge))
                    {
                        await session.Socket.CloseOutputAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None);
                        return;
                    }
                    await SendAsync(session, 2, new JObject { ["negotiatedRpcVersion"] = 1 });
                    session.Identified = true;
                }
                else if (op == 6 && session.Identified)
                {
                    var events = new List<(string Type, JObject Data)>();
                    JObject response;
                    lock (_lock) response = Answer(d, events);
                    await SendAsync(session, 7, response);
                    foreach (var e in events) await BroadcastAsync(e.Type, e.Data);
                }
                else
                {
                    // 4006 UnknownOpCode, 4007 NotIdentified
                    await session.Socket.CloseOutputAsync((WebSocketCloseStatus)(session.Identified ? 4006 : 4007), "Unexpected message.", CancellationToken.None);
                    return;
                }
            }
        }
        catch (Exception) { } // the client went away
        finally
        {
            lock (_lock) _sessions.Remove(session);
            session.Socket.Dispose();
        }
    }

    private async Task BroadcastAsync(string type, JObject data)
    {
        Session[] targets;
        lock (_lock) targets = _sessions.Where(s => s.Identified).ToArray();
        foreach (var session in targets)
        {
            // Events go out without the eventIntent field that obs-websocket sets on each event
            // message.
            try { await SendAsync(session, 5, new JObject { ["eventType"] = type, ["eventData"] = data }); }
            catch (Exception) { } // that client is gone
        }
    }

    private static async Task SendAsync(Session session, int op, JObject d)
    {
        var bytes = Encoding.UTF8.GetBytes(new JObject { ["op"] = op, ["d"] = d }.ToString(Formatting.None));
        await session.SendLock.WaitAsync();
        try { await session.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { session.SendLock.Release(); }
    }

    private static async Task<JObject> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
        }
    }

    private static string Sha256Base64(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Builds the RequestResponse for a Request and collects the events it causes.</summary>
    private JObject Answer(JObject d, List<(string Type, JObject Data)> events)
    {
        var type = (string)d["requestType"];
        var q = d["requestData"] as JObject ?? new JObject();
        var status = new JObject { ["result"] = true, ["code"] = 100 };
        // Unlike obs-websocket, the response carries no requestType field, only requestId,
        // requestStatus and, when there is data, responseData.
        var response = new JObject { ["requestId"] = d["requestId"], ["requestStatus"] = status };
        try
        {
            if (Handle(type, q, events) is JObject data) response["responseData"] = data;
        }
        catch (RequestFailed failed)
        {
            status["result"] = false;
            status["code"] = failed.Code;
            status["comment"] = failed.Message;
        }
        return response;
    }

    private JObject Handle(string type, JObject q, List<(string Type, JObject Data)> events)
    {
        switch (type)
        {
            case "GetSceneList":
                // Only sceneName is given per scene, whereas obs-websocket also sends sceneIndex
                // and the current program and preview scene names.
                return new JObject { ["scenes"] = new JArray(_scenes.Select(s => new JObject { ["sceneName"] = s.Name })) };
            case "GetCurrentProgramScene":
                return new JObject { ["currentProgramSceneName"] = _program };
            case "SetCurrentProgramScene":
            {
                var scene = FindScene(q);
                if (scene.Name != _program) events.Add(("CurrentProgramSceneChanged", new JObject { ["sceneName"] = _program = scene.Name }));
                return null;
            }
            case "GetStreamStatus":
                return new JObject { ["outputActive"] = _streaming };
            // The state flips at once, and the event carries only outputActive, without the
            // outputState obs-websocket sends. ToggleStream also answers without the outputActive
            // response data obs-websocket returns.
            case "ToggleStream":
                _streaming = !_streaming;
                events.Add(("StreamStateChanged", OutputState(_streaming)));
                return null;
            case "GetRecordStatus":
                // Unlike obs-websocket, there are no timecode, duration or byte fields, and pause
                // is always reported as false.
                return new JObject { ["outputActive"] = _recording, ["outputPaused"] = false };
            case "ToggleRecord":
                _recording = !_recording;
                events.Add(("RecordStateChanged", OutputState(_recording)));
                return null;
            case "GetSceneItemList":
                return new JObject { ["sceneItems"] = new JArray(FindScene(q).Items.Select(ItemInfo)) };
            case "GetSceneItemEnabled":
                return new JObject { ["sceneItemEnabled"] = FindItem(FindScene(q), q).Enabled };
            case "SetSceneItemEnabled":
            {
                var scene = FindScene(q);
                var item = FindItem(scene, q);
                var enabled = (bool?)q["sceneItemEnabled"] ?? throw Missing("sceneItemEnabled");
                if (item.Enabled != enabled)
                    events.Add(("SceneItemEnableStateChanged", new JObject { ["sceneName"] = scene.Name, ["sceneItemId"] = item.Id, ["sceneItemEnabled"] = item.Enabled = enabled }));
                return null;
            }
            case "SetSceneItemIndex":
            {
                var scene = FindScene(q);
                var item = FindItem(scene, q);
                var index = (int?)q["sceneItemIndex"] ?? throw Missing("sceneItemIndex");
                // No SceneItemListReindexed event is sent after the move, unlike obs-websocket.
                scene.Items.Remove(item);
                scene.Items.Insert(Math.Clamp(index, 0, scene.Items.Count), item);
                return null;
            }
            case "GetInputList":
                // Only inputName is listed, whereas obs-websocket also gives inputKind and
                // unversionedInputKind for each input.
                return new JObject { ["inputs"] = new JArray(_inputs.Select(i => new JObject { ["inputName"] = i.Key })) };
            case "GetSpecialInputs":
                return JObject.FromObject(_special);
            case "GetInputMute":
                return new JObject { ["inputMuted"] = FindInput(q, true).Muted };
            case "SetInputMute":
            case "ToggleInputMute":
            {
                var input = FindInput(q, true);
                // ToggleInputMute answers without the inputMuted response data obs-websocket
                // returns.
                var muted = type == "ToggleInputMute" ? !input.Muted : (bool?)q["inputMuted"] ?? throw Missing("inputMuted");
                if (input.Muted != muted)
                    events.Add(("InputMuteStateChanged", new JObject { ["inputName"] = q["inputName"], ["inputMuted"] = input.Muted = muted }));
                return null;
            }
            case "GetInputVolume":
                return new JObject { ["inputVolumeDb"] = FindInput(q, true).VolumeDb };
            case "SetInputVolume":
            {
                var input = FindInput(q, true);
                // Only the decibel form is taken. obs-websocket also accepts inputVolumeMul and
                // reports it in GetInputVolume and the InputVolumeChanged event.
                var db = (double?)q["inputVolumeDb"] ?? throw Missing("inputVolumeDb");
                if (input.VolumeDb != db)
                    events.Add(("InputVolumeChanged", new JObject { ["inputName"] = q["inputName"], ["inputVolumeDb"] = input.VolumeDb = db }));
                return null;
            }
            case "SetInputSettings":
                // The program always asks for overlay: the given keys are laid over the settings.
                FindInput(q, false).Settings.Merge(q["inputSettings"] as JObject ?? throw Missing("inputSettings"));
                return null;
            case "GetReplayBufferStatus":
                return new JObject { ["outputActive"] = _replayBuffer };
            case "StartReplayBuffer":
            case "StopReplayBuffer":
            {
                var start = type == "StartReplayBuffer";
                if (_replayBuffer == start) throw start ? new RequestFailed(500, "The replay buffer is already active.") : NotRunning();
                _replayBuffer = start;
                events.Add(("ReplayBufferStateChanged", OutputState(start)));
                return null;
            }
            case "SaveReplayBuffer":
                if (!_replayBuffer) throw NotRunning();
                // Nothing is recorded; the path is only remembered for GetLastReplayBufferReplay.
                _lastReplay = Path.Combine(Path.GetTempPath(), $"Replay {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mkv");
                return null;
            case "GetLastReplayBufferReplay":
                if (!_replayBuffer) throw NotRunning();
                return new JObject { ["savedReplayPath"] = _lastReplay };
            default:
                throw new RequestFailed(204, "Your request type is not valid.");
        }
    }

    private static JObject OutputState(bool active) => new() { ["outputActive"] = active };

    private JObject ItemInfo(Item item)
    {
        var isScene = _scenes.Exists(s => s.Name == item.Source);
        // Items lack the sceneItemEnabled and sceneItemIndex fields and the transform data that
        // obs-websocket includes.
        return new JObject
        {
            ["sceneItemId"] = item.Id,
            ["sourceName"] = item.Source,
            ["sourceType"] = isScene ? "OBS_SOURCE_TYPE_SCENE" : "OBS_SOURCE_TYPE_INPUT",
            ["inputKind"] = isScene ? null : _inputs[item.Source].Kind
        };
    }

    private static RequestFailed Missing(string field) => new(300, $"Your request is missing the `{field}` field.");

    private static RequestFailed NotRunning() => new(501, "The replay buffer is not active.");

    private Scene FindScene(JObject q)
    {
        var name = (string)q["sceneName"] ?? throw Missing("sceneName");
        return _scenes.Find(s => s.Name == name) ?? throw new RequestFailed(600, $"No source was found by the name of `{name}`.");
    }

    private static Item FindItem(Scene scene, JObject q)
    {
        var id = (int?)q["sceneItemId"] ?? throw Missing("sceneItemId");
        return scene.Items.Find(i => i.Id == id) ?? throw new RequestFailed(600, $"No scene items were found in scene `{scene.Name}` with the ID `{id}`.");
    }

    private Input FindInput(JObject q, bool audio)
    {
        var name = (string)q["inputName"] ?? throw Missing("inputName");
        if (!_inputs.TryGetValue(name, out var input)) throw new RequestFailed(600, $"No source was found by the name of `{name}`.");
        if (audio && !input.Audio) throw new RequestFailed(604, "The specified input does not support audio.");
        return input;
    }
}
