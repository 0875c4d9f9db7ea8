// A replacement written for Twitch Switch: the data types of the OBS websocket client, holding the
// fields of obs-websocket 5 messages that the program reads. Not the published OBSWebsocketDotNet.
using System;
using Newtonsoft.Json;

namespace OBSWebsocketDotNet.Types
{
    /// <summary>An item of GetSceneList's "scenes".</summary>
    public class SceneBasicInfo
    {
        [JsonProperty("sceneName")] public string Name { get; set; }
    }

    /// <summary>Response of GetSceneList.</summary>
    public class GetSceneListInfo
    {
        [JsonProperty("scenes")] public SceneBasicInfo[] Scenes { get; set; }
    }

    /// <summary>
    /// An item of GetSceneItemList. SourceKind is the input kind, and "scene" for a nested scene
    /// (the protocol sends no input kind for scenes).
    /// </summary>
    public class SceneItemDetails
    {
        [JsonProperty("sceneItemId")] public int ItemId { get; set; }
        [JsonProperty("sourceName")] public string SourceName { get; set; }
        [JsonProperty("inputKind")] public string SourceKind { get; set; }
    }

    /// <summary>An item of GetInputList's "inputs".</summary>
    public class InputBasicInfo
    {
        [JsonProperty("inputName")] public string InputName { get; set; }
    }

    /// <summary>Response of GetStreamStatus.</summary>
    public class OutputStatus
    {
        [JsonProperty("outputActive")] public bool IsActive { get; set; }
    }

    /// <summary>Response of GetRecordStatus.</summary>
    public class RecordingStatus
    {
        [JsonProperty("outputActive")] public bool IsRecording { get; set; }
        [JsonProperty("outputPaused")] public bool IsRecordingPaused { get; set; }
    }

    /// <summary>Response of GetInputVolume.</summary>
    public class VolumeInfo
    {
        [JsonProperty("inputVolumeDb")] public double VolumeDb { get; set; }
    }

    /// <summary>Data of the InputVolumeChanged event.</summary>
    public class InputVolume
    {
        [JsonProperty("inputName")] public string InputName { get; set; }
        [JsonProperty("inputVolumeDb")] public double InputVolumeDb { get; set; }
    }

    /// <summary>The output state carried by the stream, record and replay buffer events.</summary>
    public class OutputStateChanged
    {
        [JsonProperty("outputActive")] public bool IsActive { get; set; }
    }
}

namespace OBSWebsocketDotNet.Types.Events
{
    public class StreamStateChangedEventArgs : EventArgs
    {
        public StreamStateChangedEventArgs(OutputStateChanged state) => OutputState = state;
        public OutputStateChanged OutputState { get; }
    }

    public class RecordStateChangedEventArgs : EventArgs
    {
        public RecordStateChangedEventArgs(OutputStateChanged state) => OutputState = state;
        public OutputStateChanged OutputState { get; }
    }

    public class ReplayBufferStateChangedEventArgs : EventArgs
    {
        public ReplayBufferStateChangedEventArgs(OutputStateChanged state) => OutputState = state;
        public OutputStateChanged OutputState { get; }
    }

    public class ProgramSceneChangedEventArgs : EventArgs
    {
        public ProgramSceneChangedEventArgs(string sceneName) => SceneName = sceneName;
        public string SceneName { get; }
    }

    public class SceneItemEnableStateChangedEventArgs : EventArgs
    {
        public SceneItemEnableStateChangedEventArgs(string sceneName, int itemId, bool enabled)
        {
            SceneName = sceneName;
            SceneItemId = itemId;
            SceneItemEnabled = enabled;
        }
        public string SceneName { get; }
        public int SceneItemId { get; }
        public bool SceneItemEnabled { get; }
    }

    public class InputMuteStateChangedEventArgs : EventArgs
    {
        public InputMuteStateChangedEventArgs(string inputName, bool muted)
        {
            InputName = inputName;
            InputMuted = muted;
        }
        public string InputName { get; }
        public bool InputMuted { get; }
    }

    public class InputVolumeChangedEventArgs : EventArgs
    {
        public InputVolumeChangedEventArgs(InputVolume volume) => Volume = volume;
        public InputVolume Volume { get; }
    }
}

namespace OBSWebsocketDotNet.Communication
{
    /// <summary>The Disconnected event's arguments (the program reads none).</summary>
    public class ObsDisconnectionInfo : EventArgs
    {
    }
}
