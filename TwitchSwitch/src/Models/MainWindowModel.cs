/*
 * Holds the main window's bindable state: login and connection flags, user identity and viewer
 * count, the detected running process and game, stream title and status, and scan progress. Most
 * setters store the value and call the inherited Notify with the property name. Two properties do
 * more. Setting IsNewGame to true raises NewProcess, and setting ShowWelcomeMsgAgain raises
 * PanelClosed and persists the flag to application settings. The file list, Twitch client and base
 * games item are static, so every instance reads and writes the same objects.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Twitch_Switch.Helper;
using Twitch_Switch.ViewModels;
using TwitchLib.Client.Interfaces;

namespace Twitch_Switch.Models
{
    public class MainWindowModel : BaseViewModel
    {
        /// <summary>
        /// mShowWelcomeMsgAgain is seeded from the saved setting when the instance is built, and
        /// isConnected starts false like the other flags.
        /// </summary>
        private bool _badLogin, mIsNewGame, isConnected = false, isStreamLive, scanActive, showRetry, showUpdate,
            dashboardVisible,
            mShowWelcomeMsgAgain = Properties.Settings.Default.ShowWelcomeMsgAgain;

        private int userId, userOnline;
        /// <summary>
        /// location starts as "nolocation" rather than null, while the other strings start null.
        /// </summary>
        private string location = "nolocation", lastPage, mTime, mProductName, mProcess, mApplicationFoundContent,
            title, status, userName, mScanPurpose;
        /// <summary>
        /// Raised from OnNewProcess when IsNewGame is set to true; the sender is this model and the
        /// args are always EventArgs.Empty.
        /// </summary>
        public event ProcessEventHandler NewProcess;

        /// <summary>
        /// Raised with no arguments at the start of every ShowWelcomeMsgAgain assignment, before
        /// the setting is saved.
        /// </summary>
        public event Action PanelClosed;

        public MainWindowModel()
        {
        }

        /// <summary>
        /// Static, so it is shared by all instances and outlives any one window model; it starts
        /// empty.
        /// </summary>
        public static ObservableCollection<FileModel> FileCollection { get; set; } =
            new ObservableCollection<FileModel>();

        /// <summary>
        /// Static and never assigned here, so reading it before something else sets it yields null;
        /// the same holds for BaseGamesItem.
        /// </summary>
        public static ITwitchClient TwitchClient { get; set; }
        public static BaseGamesModel BaseGamesItem { get; set; }

        public bool BadLogin
        {
            get => _badLogin;
            set
            {
                _badLogin = value;
                Notify(nameof(BadLogin));
            }
        }

        public string Location
        {
            get => location;
            set
            {
                location = value;
                Notify(nameof(Location));
            }
        }

        public int UserId
        {
            get => userId;
            set
            {
                userId = value;
                Notify(nameof(UserId));
            }
        }

        /// <summary>
        ///     Current Online viewers of logged in user.
        /// </summary>
        public int UserOnline
        {
            get => userOnline;
            set
            {
                userOnline = value;
                Notify(nameof(UserOnline));
            }
        }

        /// <summary>
        ///     Is the client connected to Twitch services?
        /// </summary>
        public bool IsConnected
        {
            get => isConnected;
            set
            {
                isConnected = value;
                Notify(nameof(IsConnected));
            }
        }

        /// <summary>
        ///     Show Conenction retry button.
        /// </summary>
        public bool ShowRetry
        {
            get => showRetry;
            set
            {
                showRetry = value;
                Notify(nameof(ShowRetry));
            }
        }

        /// <summary>
        ///     Show Update indicator
        /// </summary>
        public bool ShowUpdate
        {
            get => showUpdate;
            set
            {
                showUpdate = value;
                Notify(nameof(ShowUpdate));
            }
        }

        /// <summary>
        ///     What was the last active page.
        /// </summary>
        public string LastPage
        {
            get => lastPage;
            set
            {
                lastPage = value;
                Notify(nameof(LastPage));
            }
        }

        /// <summary>
        ///     Is the dashboard visible.
        /// </summary>
        public bool DashboardVisible
        {
            get => dashboardVisible;
            set
            {
                dashboardVisible = value;
                Notify(nameof(DashboardVisible));
            }
        }

        /// <summary>
        ///     Local time
        /// </summary>
        public string Time
        {
            get => mTime;
            set
            {
                mTime = value;
                Notify(nameof(Time));
            }
        }

        /// <summary>
        /// Backed by Properties.Settings.Default rather than by the field alone, so its value
        /// survives restarts.
        /// </summary>
        public bool ShowWelcomeMsgAgain
        {
            // The getter re-reads the saved setting on each access and copies it into the field,
            // so the field follows the setting even if it was changed outside this class.
            get => mShowWelcomeMsgAgain = Properties.Settings.Default.ShowWelcomeMsgAgain;
            set
            {
                // PanelClosed handlers run before the new value is stored, so they still read the
                // previous setting.
                OnPanelClosed();
                // One chained assignment writes the value to both the field and the settings
                // object, and Save then persists it. No Notify is called here, so bindings see the
                // change only when they read the getter again.
                mShowWelcomeMsgAgain = Properties.Settings.Default.ShowWelcomeMsgAgain = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        ///     Name of the current running process.
        /// </summary>
        public string ProductName
        {
            get => mProductName;
            set
            {
                mProductName = value;
                Notify(nameof(ProductName));
            }
        }

        /// <summary>
        ///     The currently running process on users comp.
        /// </summary>
        public string Process
        {
            get => mProcess;
            set
            {
                mProcess = value;
                Notify(nameof(Process));
            }
        }

        /// <summary>
        ///     When a new game is detected we'll notify user about that.
        /// </summary>
        public string ApplicationFoundContent
        {
            get => mApplicationFoundContent;
            set
            {
                mApplicationFoundContent = value;
                Notify(nameof(ApplicationFoundContent));
            }
        }

        /// <summary>
        ///     Is the currently running process new game.
        /// </summary>
        public bool IsNewGame
        {
            get => mIsNewGame;
            set
            {
                // NewProcess fires before the field changes, so a handler reading IsNewGame still
                // sees the old value. Only true triggers it, and assigning true while already true
                // fires it again, while false just clears the flag.
                if (value) OnNewProcess();

                mIsNewGame = value;
                Notify(nameof(IsNewGame));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                title = value;
                Notify(nameof(Title));
            }
        }

        public string Status
        {
            get => status;
            set
            {
                status = value;
                Notify(nameof(Status));
            }
        }

        public string UserName
        {
            get => userName;
            set
            {
                userName = value;
                Notify(nameof(UserName));
            }
        }

        public bool IsStreamLive
        {
            get => isStreamLive;
            set
            {
                isStreamLive = value;
                Notify(nameof(IsStreamLive));
            }
        }

        public bool ScanActive
        {
            get => scanActive;
            set
            {
                scanActive = value;
                Notify(nameof(ScanActive));
            }
        }

        public string ScanPurpose
        {
            get => mScanPurpose;
            set
            {
                mScanPurpose = value;
                Notify(nameof(ScanPurpose));
            }
        }

        protected virtual void OnNewProcess()
        {
            // With no subscribers the null-conditional call does nothing.
            NewProcess?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPanelClosed()
        {
            // Uses the same null-conditional guard as OnNewProcess, and being protected virtual
            // lets a subclass change when PanelClosed is raised.
            PanelClosed?.Invoke();
        }

        /// <summary>
        /// Nested handler type for NewProcess, with the usual sender and EventArgs shape.
        /// </summary>
        public delegate void ProcessEventHandler(object sender, EventArgs e);
    }
}
