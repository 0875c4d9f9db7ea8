using System.Windows.Controls;
using Twitch_Switch.Pages;

namespace Twitch_Switch.Hud;

public partial class HudPage : BasePage
{
    public HudPage()
    {
        InitializeComponent();
        // A new page binds to the existing view model, so the selected HUD survives navigation.
        DataContext = HudPageViewModel.Instance;
    }
}
