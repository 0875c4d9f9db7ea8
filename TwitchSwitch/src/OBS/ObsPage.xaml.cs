/*
 * Code-behind for a WPF page that edits the OBS and remote passwords and controls OBS from scene,
 * source and audio lists. Services are fetched from the app container on each use, and each
 * password is written to the vault as it changes, with handlers attached only while the page is
 * loaded. Choosing a scene, ticking a source or ticking an audio input each call the OBS service
 * directly. A source row is dragged by recording the press, starting a move past the system
 * threshold, and on drop reordering the view model list, sending OBS the inverted index and
 * reporting the scene's sources to the remote client.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Remote;
using Twitch_Switch.Properties;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Twitch_Switch.Pages;

namespace Twitch_Switch.OBS
{
    public partial class ObsPage : BasePage
    {
        /// <summary>
        /// Press position in window coordinates, compared on each mouse move to decide when a drag
        /// starts.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Row item under the last left press, or null when the press missed a source row.
        /// </summary>
        private ObsSceneItem? _draggedItem;

        /// <summary>
        /// Resolved on every access; with the null-conditional, a null App.Services yields null
        /// here despite the null-forgiving operator.
        /// </summary>
        private static IObsService Obs => App.Services?.GetRequiredService<IObsService>()!;
        private static IRemoteClient Remote => App.Services?.GetRequiredService<IRemoteClient>()!;
        /// <summary>
        /// Only the vault is allowed to be null, and every use of it checks for that.
        /// </summary>
        private static IPasswordVault? Vault => App.Services?.GetRequiredService<IPasswordVault>();

        public ObsPage()
        {
            InitializeComponent();
            DataContext = new ObsPageViewModel();
            // Fills from the vault, then saved settings, then empty, before the change handlers
            // exist, so this fill is not written back.
            PasswordBox.Password = Vault?.ObsPassword ?? Settings.Default.ObsPassword ?? string.Empty;
            RemotePasswordBox.Password = Vault?.RemotePassword ?? Settings.Default.RemotePassword ?? string.Empty;

            Loaded += (_, _) =>
            {
                // Attached on Loaded and detached on Unloaded, so an unloaded page stops writing
                // passwords and showing registration errors; an error raised earlier is shown at
                // once.
                PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
                RemotePasswordBox.PasswordChanged += RemotePasswordBox_PasswordChanged;
                Remote.RegistrationFailed += OnRegistrationFailed;
                ApplyRegistrationError(Remote.LastRegistrationError);

                // Re-syncs after the handlers are attached, so a differing vault value fires
                // PasswordChanged and is written back to the vault unchanged.
                var vault = Vault;
                if (vault is not null)
                {
                    if (PasswordBox.Password != vault.ObsPassword)
                        PasswordBox.Password = vault.ObsPassword;
                    if (RemotePasswordBox.Password != vault.RemotePassword)
                        RemotePasswordBox.Password = vault.RemotePassword;
                }
            };

            Unloaded += (_, _) =>
            {
                PasswordBox.PasswordChanged -= PasswordBox_PasswordChanged;
                RemotePasswordBox.PasswordChanged -= RemotePasswordBox_PasswordChanged;
                Remote.RegistrationFailed -= OnRegistrationFailed;
            };
        }

        private void OnRegistrationFailed(string message)
        {
            // Invoke runs the label update on the page's UI thread and blocks the raising thread
            // until it finishes.
            Dispatcher.Invoke(() => ApplyRegistrationError(message));
        }

        private void ApplyRegistrationError(string? message)
        {
            // Guards against the named label not existing yet.
            if (ServerNameError is null) return;
            // Null, empty or whitespace clears the label; Hidden keeps its layout space.
            if (string.IsNullOrWhiteSpace(message))
            {
                ServerNameError.Content = "";
                ServerNameError.Visibility = Visibility.Hidden;
            }
            else
            {
                ServerNameError.Content = message;
                ServerNameError.Visibility = Visibility.Visible;
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Vault?.SetObsPassword(PasswordBox.Password);
        }

        private void RemotePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Vault?.SetRemotePassword(RemotePasswordBox.Password);
        }

        private void ScenesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a cleared selection and any non-string item.
            if ((sender as ListBox)?.SelectedItem is not string scene || string.IsNullOrWhiteSpace(scene))
            {
                return;
            }

            Obs.SetCurrentScene(scene);
            // Refreshes so the source list shows the newly chosen scene's items.
            ObsPageViewModel.Current?.RefreshSceneItems();
        }

        private void SceneItem_Toggled(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) check state is ignored.
            if (sender is not CheckBox { IsChecked: { } isChecked })
            {
                return;
            }

            if (((FrameworkElement)sender).DataContext is not ObsSceneItem item)
            {
                return;
            }

            var scene = ObsPageViewModel.Current?.CurrentScene;
            if (string.IsNullOrWhiteSpace(scene))
            {
                return;
            }

            Obs.SetSceneItemEnabled(scene, item.Id, isChecked);
        }

        private void AudioMute_Toggled(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox { IsChecked: { } isChecked })
            {
                return;
            }

            if (((FrameworkElement)sender).DataContext is not ObsAudioInput input)
            {
                return;
            }

            // check means unmuted
            Obs.SetInputMute(input.Name, !isChecked);
        }

        private void SourcesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press outside any row leaves _draggedItem null, so the move handler never starts a
            // drag.
            _dragStart = e.GetPosition(null);
            var item = FindParent<ListViewItem>(e.OriginalSource as DependencyObject);
            _draggedItem = item?.DataContext as ObsSceneItem;
        }

        private void SourcesList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedItem == null)
            {
                return;
            }

            var diff = _dragStart - e.GetPosition(null);
            // A drag starts once either axis reaches its system minimum distance.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            DragDrop.DoDragDrop(SourcesList, _draggedItem, DragDropEffects.Move);
        }

        private void SourcesList_DragOver(object sender, DragEventArgs e)
        {
            // Only a scene item payload gets the move cursor; Handled stops further processing of
            // the event.
            e.Effects = e.Data.GetDataPresent(typeof(ObsSceneItem))
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        private async void SourcesList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(ObsSceneItem)) is not ObsSceneItem dragged)
            {
                return;
            }

            var target = FindParent<ListViewItem>(e.OriginalSource as DependencyObject);
            var dropped = target?.DataContext as ObsSceneItem;

            var vm = ObsPageViewModel.Current;
            if (vm == null || string.IsNullOrWhiteSpace(vm.CurrentScene))
            {
                return;
            }

            var oldIndex = vm.SceneItems.IndexOf(dragged);
            // A drop on blank space below the rows moves the item to the end, e.g. with 4 items
            // newIndex becomes 3.
            var newIndex = dropped == null ? vm.SceneItems.Count - 1 : vm.SceneItems.IndexOf(dropped);
            if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex)
            {
                return;
            }

            vm.SceneItems.Move(oldIndex, newIndex);

            // OBS sceneItemIndex runs in the opposite direction of the
            // vertical list (index 0 = bottom-most layer, rendered in back),
            // so the new OBS index is the inverse of the list position.
            var obsIndex = vm.SceneItems.Count - 1 - newIndex;
            // E.g. with 4 items moved to list position 1, OBS receives index 4 - 1 - 1 = 2.
            Obs.SetSceneItemIndex(vm.CurrentScene, dragged.Id, obsIndex);
            _draggedItem = null;
            try
            {
                // Failures are swallowed so this async void handler cannot throw onto the
                // dispatcher.
                await Remote.ReportSourcesAsync(vm.CurrentScene);
            }
            catch
            {
                // best effort
            }
        }

        /// <summary>
        /// Walks up the visual tree from the hit element, returning the element itself if it is
        /// already T, or null if no ancestor is.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null && child is not T)
            {
                child = VisualTreeHelper.GetParent(child);
            }
            return child as T;
        }
    }

    public partial class ObsSceneItem : Twitch_Switch.ViewModels.BaseViewModel
    {
        /// <summary>
        /// The OBS scene item id passed to SetSceneItemEnabled and SetSceneItemIndex.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The toolkit generates an Enabled property that raises change notification.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _enabled;
    }

    public partial class ObsAudioInput : Twitch_Switch.ViewModels.BaseViewModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Raising a change for Unmuted whenever Muted changes keeps check boxes bound to Unmuted
        /// current.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(Unmuted))]
        private bool _muted;
        /// <summary>The page's check box is checked for an input that is heard.</summary>
        public bool Unmuted => !Muted;
    }
}
