/*
 * Describes control of OBS over its websocket: connecting and disconnecting, switching scenes,
 * toggling streaming and recording, showing, hiding and reordering scene items, muting inputs and
 * setting their volume, and running the replay buffer. State changes arrive through events, most
 * of them EventHandler with typed payloads and the replay buffer one as a plain Action.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OBSWebsocketDotNet;
using OBSWebsocketDotNet.Communication;
using OBSWebsocketDotNet.Types;
using OBSWebsocketDotNet.Types.Events;

namespace Twitch_Switch.OBS
{
    public interface IObsService
    {
        bool IsConnected { get; }

        event EventHandler<bool> ConnectionStateChanged;
        event EventHandler<string> ErrorOccurred;
        event EventHandler<StreamStateChangedEventArgs> StreamStateChanged;
        event EventHandler<RecordStateChangedEventArgs> RecordStateChanged;
        event EventHandler<string> CurrentSceneChanged;
        /// <summary>Dispara cuando cambian las escenas disponibles en OBS (nuevas, renombradas o borradas).</summary>
        event EventHandler SceneListChanged;
        /// <summary>
        /// The payload is a tuple naming the scene, the item id and the item's new visibility.
        /// </summary>
        event EventHandler<(string sceneName, int itemId, bool enabled)> SceneItemEnableStateChanged;
        event EventHandler<(string inputName, bool muted)> InputMuteStateChanged;
        /// <summary>
        /// Volume is carried in decibels as a float, matching GetInputVolumeDb and
        /// SetInputVolumeDb.
        /// </summary>
        event EventHandler<(string inputName, float volumeDb)> InputVolumeChanged;
        event EventHandler AudioInputsChanged;
        /// <summary>
        /// This is a nullable Action, so subscribers get only the active flag and no sender.
        /// </summary>
        event Action<bool>? ReplayBufferStateChanged;

        Task ConnectAsync(string host, int port, string password);
        void Disconnect();

        List<string> GetSceneNames();
        string GetCurrentScene();
        void SetCurrentScene(string sceneName);

        void ToggleStream();
        void ToggleRecord();
        bool GetStreamingActive();
        bool GetRecordingActive();

        List<SceneItemDetails> GetSceneItems(string sceneName);
        void SetSceneItemEnabled(string sceneName, int itemId, bool enabled);
        /// <summary>Consulta el estado de visibilidad actual de un item (true = visible).</summary>
        bool GetSceneItemEnabled(string sceneName, int itemId);
        void SetSceneItemIndex(string sceneName, int itemId, int index);

        List<InputBasicInfo> GetAudioInputs();
        bool GetInputMute(string inputName);
        void SetInputMute(string inputName, bool muted);
        void ToggleInputMute(string inputName);
        float GetInputVolumeDb(string inputName);
        void SetInputVolumeDb(string inputName, float volumeDb);

        void SaveReplayBuffer();
        void StartReplayBuffer();
        void StopReplayBuffer();
        bool GetReplayBufferActive();
        /// <summary>
        /// The return is nullable, so there may be no saved replay path to report.
        /// </summary>
        string? GetLastReplayPath();

        void SetMediaSourceFile(string sourceName, string filePath);
    }
}
