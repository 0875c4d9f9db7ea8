/*
 * Holds the dashboard's bindable state. That state is made of channel counters kept as display
 * strings, flags that enable or show controls, a hosting label, and two collections of hosts and
 * recently played games. Every scalar setter stores its value and then calls the inherited Notify
 * with the property's own name, so bound views can refresh. The two collections are created once
 * per instance and report their own item changes. Counters start at the shared "-" placeholder
 * until real values are assigned.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Twitch_Switch.ViewModels;
namespace Twitch_Switch.Models
{
    public class DashboardModel : BaseViewModel
    {
        public DashboardModel()
        {
        }
        public bool CanUpdateHost { get => canUpdateHost;
            set { canUpdateHost = value; Notify(nameof(CanUpdateHost)); } }
        public bool CanUpdateTitle { get => canUpdateTitle;
            set { canUpdateTitle = value; Notify(nameof(CanUpdateTitle)); } }
        public string Follower { get => follower;
            set { follower = value; Notify(nameof(Follower)); } }
        public string Session { get => session; 
            set { session = value; Notify(nameof(Session)); } }
        public string SubPoints { get => subpoints;
            set { subpoints = value; Notify(nameof(SubPoints)); } }
        public string Subscriber { get => subscriber;
            set { subscriber = value; Notify(nameof(Subscriber)); } }
        public string Viewer { get => viewer;
            set { viewer = value; Notify(nameof(Viewer)); } }
        public string Views { get => views;
            set { views = value; Notify(nameof(Views)); } }
        public string PreRoll { get => preRoll;
            set { preRoll = value; Notify(nameof(PreRoll)); } }
        public string Title { get => title;
            set { title = value; Notify(nameof(Title)); } }
        public string GoLive { get => golive; 
            set { golive = value; Notify(nameof(GoLive)); } }
        public string NowHosting { get => nowHosting; 
            // Only a non-blank value gets the "HOSTING: " prefix, so "foo" is stored as "HOSTING:
            // foo" while null, "" or "  " are stored unchanged and show no label. The getter
            // returns the prefixed text, so assigning a value read from it back into it prefixes
            // it a second time.
            set { string tmpStr = value;
                if (!string.IsNullOrWhiteSpace(tmpStr)) { tmpStr = "HOSTING: " + value; }
                nowHosting = tmpStr; Notify(nameof(NowHosting)); }}
        public bool CanRaid { get => canRaid; set { canRaid = value; Notify(nameof(CanRaid)); } }
        public bool PrerollVisibility { get => prerollVisibility; set { prerollVisibility = value; Notify(nameof(PrerollVisibility)); } }
        public bool SessionVisibility { get => sessionVisibility; set { sessionVisibility = value; Notify(nameof(SessionVisibility)); } }
        public bool ViewerVisibility { get => viewerVisibility; set { viewerVisibility = value; Notify(nameof(ViewerVisibility)); } }
        public string RecentGamesCollectionSize { get => recentGamesCollectionSize;
            set { recentGamesCollectionSize = value; Notify(nameof(RecentGamesCollectionSize)); }}
        public bool CanAdvertising { get => canAdvertising; set { canAdvertising = value; Notify(nameof(CanAdvertising)); } }
        /// <summary>
        /// Both collections start empty rather than null; their setters let a caller swap in a
        /// different collection without a Notify call.
        /// </summary>
        public ObservableCollection<Host> HostCollection { get; set; } = new ObservableCollection<Host>();
        public ObservableCollection<UserGames> RecentGamesPlayedCollection { get; set; } = new ObservableCollection<UserGames>();

        /// <summary>
        /// Host and title updates start enabled, while the flags on the later bool line start
        /// false.
        /// </summary>
        private bool canUpdateHost = true, canUpdateTitle = true;
        /// <summary>
        /// title, golive and nowHosting start null, the counters start at placeholder, and the
        /// recent-games size is kept as the text "180". The static placeholder is assigned before
        /// any instance is built, so these initializers read "-" rather than null.
        /// </summary>
        private string title, golive, follower = placeholder, 
            session = placeholder, subpoints = placeholder,
            subscriber = placeholder, nowHosting, viewer = placeholder, views = placeholder,
            preRoll = placeholder,
            recentGamesCollectionSize = "180";
        private bool canRaid, prerollVisibility, sessionVisibility, viewerVisibility, canAdvertising;
        /// <summary>
        /// Default place holder value.
        /// </summary>
        private static string placeholder = "-"; // PlaceHolder
    }
}
