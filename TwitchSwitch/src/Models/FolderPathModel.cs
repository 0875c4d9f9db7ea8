/*
 * Holds one directory path that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models;

public partial class FolderPathModel : BaseViewModel
{
    /// <summary>
    /// The toolkit generates an observable Directory property from this field.
    /// </summary>
    [ObservableProperty]
    private string _directory;
}
