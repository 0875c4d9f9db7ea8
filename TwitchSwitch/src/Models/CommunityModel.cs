/*
 * Holds one flag about live streams. Each set calls Notify with the property name as a string
 * literal, which has to follow any rename.
 */
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models
{
    public class CommunityModel : BaseViewModel
    {
        private bool _hasLivestreams;

        public bool hasLivestreams
        {
            get { return _hasLivestreams; }
            set
            {
                _hasLivestreams = value;
                Notify("hasLivestreams");
            }
        }

    }
}
