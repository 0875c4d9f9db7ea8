using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Twitch_Switch.Chat;
using Twitch_Switch.Properties;

namespace Twitch_Switch.Hud;

/// <summary>Settings panel of the chat HUD, bound to the chat settings.</summary>
public partial class ChatHudSettings : UserControl
{
    public ChatHudSettings()
    {
        InitializeComponent();
        DataContext = Settings.Default;
    }

    private void TestMessage_Click(object sender, RoutedEventArgs e)
    {
        App.Services?.GetRequiredService<IChatService>().AddTestMessage();
    }
}
