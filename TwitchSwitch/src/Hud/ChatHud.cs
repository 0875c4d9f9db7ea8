/*
 * Chat entry for the HUD page, giving its name, description, enabled state and settings panel. The
 * enabled state is read live from application settings. The constructor subscribes to settings
 * changes so that a toggle of ChatOverlayEnabled reaches anything bound to IsEnabled.
 */
using System.ComponentModel;
using System.Windows;
using Twitch_Switch.Chat;
using Twitch_Switch.Properties;

namespace Twitch_Switch.Hud;

public sealed class ChatHud : HudDefinition
{
    public ChatHud()
    {
        Settings.Default.PropertyChanged += OnSettingsChanged;
    }

    /* ---------- HUD metadata ---------- */

    public override string Name        => "Chat";

    public override string Description =>
        "Twitch, YouTube and Kick chat on top of your game";

    public override bool IsEnabled     => Settings.Default.ChatOverlayEnabled;

    /* ---------- settings panel ---------- */

    protected override FrameworkElement CreateSettingsView()
    {
        // The base SettingsView caches this result, so it is built only on first access.
        return new ChatHudSettings();
    }
    
    /* ---------- keep Huds-page in sync ---------- */
    private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        // IsEnabled is computed and raises nothing itself, so the settings change is forwarded to
        // make bindings re-read it.
        if (e.PropertyName == nameof(Settings.ChatOverlayEnabled))
            Notify(nameof(IsEnabled));
    }
}
