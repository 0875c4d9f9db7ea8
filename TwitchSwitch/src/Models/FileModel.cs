/*
 * Plain holder for a file's path, executable name and product name. Its LoadingComplete event is
 * raised, with empty args, through the overridable OnLoadingComplete.
 */
using AutoUpdaterDotNET;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows;
using Twitch_Switch.Files;
using Twitch_Switch.Helper;
using Twitch_Switch.Properties;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models;

public class FileModel
{
    public event FilePathEventHandler? LoadingComplete;
    public delegate void FilePathEventHandler(object sender, EventArgs e);

    protected virtual void OnLoadingComplete()
    {
        LoadingComplete?.Invoke(this, EventArgs.Empty);
    }

    public string? Path { get; set; }
    public string? ExeName { get; set; }
    public string? ProductName { get; set; }
}
