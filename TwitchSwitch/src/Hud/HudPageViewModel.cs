/*
 * Single shared view model listing the available HUDs and tracking which one is selected.
 */
using System.Collections.ObjectModel;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Hud;

public class HudPageViewModel : BaseViewModel
{
    public static HudPageViewModel Instance { get; } = new();
    private HudPageViewModel()
    {
        // Huds is initialised before this body runs, so index 0 already exists.
        _selectedHud = Huds[0];
    }
    public ObservableCollection<HudDefinition> Huds { get; } = new()
    {
        new ChatHud(),
    };
    private HudDefinition _selectedHud;
    public HudDefinition SelectedHud
    {
        get => _selectedHud;
        set => SetProperty(ref _selectedHud, value);
    }
}
