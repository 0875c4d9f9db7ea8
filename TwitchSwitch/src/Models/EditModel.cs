/*
 * Holds two flags. Only IsRemoveTitleEnabled calls Notify on set, while IsCategoryEnabled is a
 * plain auto-property that notifies nothing.
 */
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models
{
    public class EditModel : BaseViewModel
    {
        private bool isRemoveTitleEnabled;
        public bool IsRemoveTitleEnabled
        {
            get { return isRemoveTitleEnabled; }
            set
            {
                isRemoveTitleEnabled = value;
                Notify("IsRemoveTitleEnabled");
            }
        }



        public bool IsCategoryEnabled { get; set; }

    }
}
