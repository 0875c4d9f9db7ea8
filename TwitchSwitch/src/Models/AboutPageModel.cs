/*
 * Holds a version string in a plain backing field. Unlike the other models, its setter raises no
 * change notification.
 */
using System;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models
{
    public class AboutPageModel : BaseViewModel
    {
        private string mversion;
        public string Version
        {
            get {
                return mversion;
            }
            set
            {
                mversion = value;
            }
        }
    }
}
