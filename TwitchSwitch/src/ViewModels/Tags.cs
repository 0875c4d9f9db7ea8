/*
 * Holds one tag name as a bindable TagName property raising change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Twitch_Switch.ViewModels
{
    public partial class Tags : BaseViewModel
    {
        [ObservableProperty]
        private string _tagName;
    }
}
