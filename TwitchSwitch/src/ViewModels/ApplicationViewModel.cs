/*
 * Holds the page currently shown, set when navigating.
 */
using Twitch_Switch.Models;

namespace Twitch_Switch.ViewModels
{
    public class ApplicationViewModel : BaseViewModel
    {
        public ApplicationPage CurrentPage { get; set; }
    }
}
