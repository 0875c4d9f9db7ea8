/*
 * Round-trips settings.json by building fresh Settings objects through reflection and reading or
 * writing their properties by name. Each test starts with the file deleted. A new load sees values
 * set on an earlier object, which shows that every setter saves at once. ChatBackgroundOpacity is
 * held at a minimum of 0.3, both when set and when read from the file. RemoteAllowed stays true
 * only while the password and the trimmed name are long enough.
 */
using System.Reflection;
using Twitch_Switch.Files;
using Xunit;

namespace TwitchSwitch.Tests.Core;

/// <summary>
/// Settings is internal with a private constructor (one load per process through Default), so a
/// fresh load of settings.json is made by reflection.
/// </summary>
[Collection("Core")]
public class SettingsTests
{
    private static readonly Type SettingsType = typeof(PathProvider).Assembly.GetType("Twitch_Switch.Properties.Settings", true);
    /// <summary>
    /// The file location comes from the private static _path field, so the tests use the same file
    /// the app does.
    /// </summary>
    private static readonly string SettingsPath = (string)SettingsType.GetField("_path", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    public SettingsTests() => File.Delete(SettingsPath);

    private static object Load() => Activator.CreateInstance(SettingsType, nonPublic: true);
    private static object Get(object s, string name) => SettingsType.GetProperty(name).GetValue(s);
    private static void Set(object s, string name, object value) => SettingsType.GetProperty(name).SetValue(s, value);

    [Fact]
    public void ValuesSurviveASaveAndANewLoad()
    {
        var first = Load();
        Set(first, "AccessToken", "token-1");
        Set(first, "ShowWelcomeMsgAgain", false);
        Set(first, "ObsPort", 4460);
        // 9876543210 is above int's maximum of 2147483647, so this checks that the long survives
        // the JSON round trip.
        Set(first, "ChatKickChatroomId", 9876543210L);
        Set(first, "ChatOverlayWidth", 512.5);

        var second = Load();
        Assert.Equal("token-1", Get(second, "AccessToken"));
        Assert.Equal(false, Get(second, "ShowWelcomeMsgAgain"));
        Assert.Equal(4460, Get(second, "ObsPort"));
        Assert.Equal(9876543210L, Get(second, "ChatKickChatroomId"));
        Assert.Equal(512.5, Get(second, "ChatOverlayWidth"));
    }

    [Fact]
    public void ChatBackgroundOpacityNeverDropsBelowItsMinimum()
    {
        var settings = Load();
        Set(settings, "ChatBackgroundOpacity", 0.1);
        Assert.Equal(0.3, Get(settings, "ChatBackgroundOpacity"));
        Set(settings, "ChatBackgroundOpacity", 0.8);
        Assert.Equal(0.8, Get(Load(), "ChatBackgroundOpacity"));

        // The file is written by hand, so the minimum must also hold for values loaded from disk,
        // not only through the setter.
        File.WriteAllText(SettingsPath, "{\"ChatBackgroundOpacity\": 0.05}");
        Assert.Equal(0.3, Get(Load(), "ChatBackgroundOpacity"));
    }

    [Fact]
    public void RemoteNeedsAValidPasswordAndName()
    {
        var settings = Load();
        Set(settings, "RemotePassword", "  abcd");      // six characters, whitespace counts
        Set(settings, "RemoteStreamerName", "  ab  ");  // two after trimming
        Set(settings, "RemoteAllowed", true);
        Assert.Equal(false, Get(settings, "RemoteAllowed"));
        Assert.Equal(true, Get(settings, "HasRemotePassword"));
        Assert.Equal(false, Get(settings, "CanAllowRemote"));

        Set(settings, "RemoteStreamerName", "abc");
        Set(settings, "RemoteAllowed", true);
        // "abc" leaves three characters after trimming, which is enough; RemoteAllowed is now
        // accepted and saved.
        Assert.Equal(true, Get(Load(), "RemoteAllowed"));

        // Clearing the password switches remote access off, and that is saved too.
        Set(settings, "RemotePassword", "");
        Assert.Equal(false, Get(settings, "RemoteAllowed"));
        Assert.Equal(false, Get(Load(), "RemoteAllowed"));
    }
}
