using System.Windows;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Hud;

public abstract class HudDefinition : BaseViewModel
{
    /// <summary>
    /// Stays null until SettingsView is first read.
    /// </summary>
    private FrameworkElement _settingsView;
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract bool IsEnabled { get; }
    
    /// <summary>Settings page of this HUD.</summary>
    protected abstract FrameworkElement CreateSettingsView();

    /// <summary>Cached instance so we donʼt rebuild it on every access.</summary>
    public FrameworkElement SettingsView => _settingsView ??= CreateSettingsView();
}
