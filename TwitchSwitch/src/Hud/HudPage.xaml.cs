using System.Windows.Controls;
using System.Windows.Data;
using Twitch_Switch.Pages;

namespace Twitch_Switch.Hud;

public partial class HudPage : BasePage
{
    public HudPage()
    {
        InitializeComponent();
        // A new page binds to the existing view model, so the selected HUD survives navigation.
        DataContext = HudPageViewModel.Instance;
        // Each HUD keeps one settings view, and a view can sit in one page only: this page holds
        // it while it is shown, so a later HudPage can take it.
        Loaded += (_, _) => SettingsHost.SetBinding(ContentControl.ContentProperty, "SelectedHud.SettingsView");
        Unloaded += (_, _) => BindingOperations.ClearBinding(SettingsHost, ContentControl.ContentProperty);
    }
}
