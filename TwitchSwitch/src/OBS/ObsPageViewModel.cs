using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Commands;
using Twitch_Switch.Properties;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.OBS
{
    /// <summary>
    /// What the OBS page shows, read from IObsService and kept current from its events. Each ObsPage
    /// makes a new one, which becomes Current; the events, subscribed once, update Current.
    /// </summary>
    public partial class ObsPageViewModel : BaseViewModel
    {
        public static ObsPageViewModel? Current { get; private set; }

        private static IObsService? Obs => App.Services?.GetService<IObsService>();

        [ObservableProperty] private string _host = Settings.Default.ObsHost;
        [ObservableProperty] private int _port = Settings.Default.ObsPort;
        [ObservableProperty] private string _password = App.Services?.GetService<IPasswordVault>()?.ObsPassword ?? Settings.Default.ObsPassword;
        [ObservableProperty] private bool _autoConnect = Settings.Default.ObsAutoConnect;
        [ObservableProperty] private bool _isConnected;
        [ObservableProperty] private bool _streaming;
        [ObservableProperty] private bool _recording;
        [ObservableProperty] private string? _currentScene;

        public ObservableCollection<string> Scenes { get; } = new();
        /// <summary>The current scene's items, top layer first as OBS lists them in its sources dock.</summary>
        public ObservableCollection<ObsSceneItem> SceneItems { get; } = new();
        public ObservableCollection<ObsAudioInput> AudioInputs { get; } = new();

        public CommandsViewModel CommandModel { get; set; } = new();

        static ObsPageViewModel()
        {
            var obs = Obs;
            if (obs is null) return;
            obs.ConnectionStateChanged += (_, _) => OnUi(vm => vm.RefreshAll());
            obs.SceneListChanged += (_, _) => OnUi(vm => vm.RefreshAll());
            obs.StreamStateChanged += (_, e) => OnUi(vm => vm.Streaming = e.OutputState.IsActive);
            obs.RecordStateChanged += (_, e) => OnUi(vm => vm.Recording = e.OutputState.IsActive);
            // The mixer lists the audio of the enabled items of the current scene, so both change it.
            obs.CurrentSceneChanged += (_, _) => OnUi(vm => { vm.RefreshSceneItems(); vm.RefreshAudioInputs(); });
            obs.SceneItemEnableStateChanged += (_, e) => OnUi(vm =>
            {
                if (e.sceneName == vm.CurrentScene)
                    foreach (var item in vm.SceneItems.Where(i => i.Id == e.itemId)) item.Enabled = e.enabled;
                vm.RefreshAudioInputs();
            });
            obs.InputMuteStateChanged += (_, e) => OnUi(vm =>
            {
                foreach (var input in vm.AudioInputs.Where(i => i.Name == e.inputName)) input.Muted = e.muted;
            });
            obs.AudioInputsChanged += (_, _) => OnUi(vm => vm.RefreshAudioInputs());
        }

        public ObsPageViewModel()
        {
            Current = this;
            RefreshAll();
        }

        /// <summary>
        /// OBS events come on a pool thread and the bound lists may only change on the UI thread;
        /// InvokeAsync so that thread never waits for the UI.
        /// </summary>
        private static void OnUi(Action<ObsPageViewModel> update) =>
            Application.Current?.Dispatcher.InvokeAsync(() => { if (Current is { } vm) update(vm); });

        /// <summary>Reads everything the page shows; while OBS is not connected the lists stay empty.</summary>
        public void RefreshAll()
        {
            var obs = Obs;
            if (obs is null) return;
            IsConnected = obs.IsConnected;
            Streaming = obs.GetStreamingActive();
            Recording = obs.GetRecordingActive();
            Scenes.Clear();
            foreach (var scene in obs.GetSceneNames()) Scenes.Add(scene);
            RefreshSceneItems();
            // Rebuilding Scenes cleared the list's selection; announcing the scene selects it again.
            OnPropertyChanged(nameof(CurrentScene));
            RefreshAudioInputs();
        }

        /// <summary>Reads the current scene from OBS and lists its items (OBS counts index 0 from the bottom).</summary>
        public void RefreshSceneItems()
        {
            // RemoteClient calls this from its hub thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.InvokeAsync(RefreshSceneItems);
                return;
            }
            var obs = Obs;
            if (obs is null) return;
            CurrentScene = obs.GetCurrentScene();
            SceneItems.Clear();
            if (string.IsNullOrWhiteSpace(CurrentScene)) return;
            foreach (var item in Enumerable.Reverse(obs.GetSceneItems(CurrentScene)))
                SceneItems.Add(new ObsSceneItem { Id = item.ItemId, Name = item.SourceName, Enabled = obs.GetSceneItemEnabled(CurrentScene, item.ItemId) });
        }

        public void RefreshAudioInputs()
        {
            var obs = Obs;
            if (obs is null) return;
            AudioInputs.Clear();
            foreach (var input in obs.GetAudioInputs())
                AudioInputs.Add(new ObsAudioInput { Name = input.InputName, Muted = obs.GetInputMute(input.InputName) });
        }
    }
}
