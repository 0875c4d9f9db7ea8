using System.Collections.ObjectModel;
using System.ComponentModel;
using Twitch_Switch.Properties;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models;

/// <summary>
/// State of the options page. The switches that outlive a restart are kept in Settings.
/// </summary>
public class OptionsModel : BaseViewModel
{
    private static ObservableCollection<FolderPathModel> _filePathCollection = new();
    private string _ip = string.Empty;
    private bool _isCommercialEnabled;

    /// <summary>
    /// The event WPF listens to for bindings to static properties.
    /// </summary>
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    /// <summary>
    /// Scan locations (ScanLocations.json), shared by the whole program and replaced when the file
    /// is read again.
    /// </summary>
    public static ObservableCollection<FolderPathModel> FilePathCollection
    {
        get { return _filePathCollection; }
        set { _filePathCollection = value; StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(FilePathCollection))); }
    }

    /// <summary>
    /// "ip - mac" of the Wake-on-LAN target; empty turns the wake command off.
    /// </summary>
    public string IP
    { get { return _ip; } set { _ip = value; Notify(nameof(IP)); } }

    public System.Windows.Forms.FolderBrowserDialog FolderBrowserDialog { get; set; }

    public bool RunAtStartup
    { get { return Settings.Default.RunAtStartup; } set { Settings.Default.RunAtStartup = value; Notify(nameof(RunAtStartup)); } }

    /// <summary>
    /// Partner or affiliate channels only; ad breaks need it.
    /// </summary>
    public bool IsCommercialEnabled
    { get { return _isCommercialEnabled; } set { _isCommercialEnabled = value; Notify(nameof(IsCommercialEnabled)); } }

    public bool RunCommercial
    { get { return Settings.Default.RunCommercial; } set { Settings.Default.RunCommercial = value; Notify(nameof(RunCommercial)); } }

    /// <summary>
    /// Extra ad breaks per hour (Settings.CommercialRepeat). While ad breaks run, a change is passed
    /// on through Repeat, so the break timer takes the new interval at once.
    /// </summary>
    public int CommercialRepeat
    { get { return Settings.Default.CommercialRepeat; } set { Settings.Default.CommercialRepeat = value; Notify(nameof(CommercialRepeat)); if (RunCommercial) Repeat?.Invoke(value); } }

    public event Action<int>? Repeat;
}
