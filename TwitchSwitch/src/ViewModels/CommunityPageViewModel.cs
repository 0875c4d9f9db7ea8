/*
 * Keeps a shared list of community members who are live on Twitch. GetLiveStreams fetches users
 * through an API client resolved from App.Services and adds newly live ones; RefreshLiveStreams
 * then updates or drops existing entries and sets HasLivestreams on the latest view model
 * instance. Refreshes run when the page reports "loaded" and once a minute while the timer runs, a
 * one-permit semaphore skips overlapping refreshes, and every collection change goes through the
 * UI dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Twitch_Switch.Commands;
using Twitch_Switch.Helper;
using Twitch_Switch.Models;
using Twitch_Switch.Twitch;
using Twitch_Switch_Admin.Model;
using static Twitch_Switch.Helper.Error;

namespace Twitch_Switch.ViewModels
{
    public class CommunityPageViewModel : BaseViewModel
    {
        public CommandsViewModel CommandModel { get; set; } = new();

        /// <summary>
        /// The backing field is static, so the value is shared by all instances, but the change
        /// notice is raised only on the instance whose setter runs.
        /// </summary>
        public bool HasLivestreams
        {
            get => _hasLivestreams;
            set { _hasLivestreams = value; Notify("HasLivestreams"); }
        }
        private static bool _hasLivestreams;

        /// <summary>
        /// The most recently constructed instance; it receives the HasLivestreams updates.
        /// </summary>
        private static CommunityPageViewModel? _current;

        public static ObservableCollection<User> CommunityStreamCollection { get; set; } = new();

        /// <summary>
        /// 60000 ms gives one refresh per minute; Elapsed is raised on a thread-pool thread, which
        /// is why collection changes are dispatched.
        /// </summary>
        private static System.Timers.Timer LiveStreamTimer = new System.Timers.Timer(60000);
        /// <summary>
        /// One permit; WaitAsync(0) returns false at once when a refresh is already running.
        /// </summary>
        private static readonly SemaphoreSlim RefreshLock = new(1, 1);
        /// <summary>
        /// Attaches the Elapsed handler only once; without it every new instance would add another
        /// handler and each tick would start several refreshes.
        /// </summary>
        private static bool TimerWired = false;

        public RelayCommand LoadedCommand { get; set; } = new(Loaded);
        private static int instanceCount = 0;

        /// <summary>
        /// The parameter "loaded" refreshes at once and starts the timer; any other string, or
        /// null, stops it, and a non-string parameter makes the cast throw.
        /// </summary>
        private static void Loaded(object obj)
        {
            if ((string)obj == "loaded")
            {
                RefreshLiveStreams();
                LiveStreamTimer.Start();
            }
            else
            {
                LiveStreamTimer.Stop();
            }
        }

        public CommunityPageViewModel()
        {
            _current = this;

            if (!TimerWired)
            {
                LiveStreamTimer.Elapsed += (sender, e) => RefreshLiveStreams();
                TimerWired = true;
            }
            instanceCount++;
        }

        /// <summary>
        /// The early returns come before the lock is taken, so only a refresh that acquired it
        /// reaches the finally block that releases it.
        /// </summary>
        public static async void RefreshLiveStreams()
        {
            if (App.Services == null) return;

            if (!MainWindowViewModel.InternetCheck.IsConnected) return;

            // Prevent overlapping refresh calls (timer + navigation + user actions).
            if (!await RefreshLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                var liveStreams = await GetLiveStreams();

                // A null result keeps the current list unchanged.
                if (liveStreams == null)
                {
                    return;
                }

                // Iterates a copy because entries are removed inside; users missing from the
                // fetch, or present but not live, are dropped.
                foreach (User? oldUser in CommunityStreamCollection.ToList())
                {
                    User? newLiveStreamUser = liveStreams.FirstOrDefault(obj => obj.name == oldUser.name);

                    if (newLiveStreamUser == null)
                    {
                        Application.Current.Dispatcher.Invoke(() => CommunityStreamCollection.Remove(oldUser));
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (!newLiveStreamUser.status)
                            {
                                CommunityStreamCollection.Remove(oldUser);
                                return;
                            }

                            // Live users are updated field by field on the existing object, so the
                            // item bound in the view stays the same instance.
                            oldUser.name = newLiveStreamUser.name;
                            oldUser.category = newLiveStreamUser.category;
                            oldUser.title = newLiveStreamUser.title;
                            oldUser.preview = newLiveStreamUser.preview;
                            oldUser.uptime = newLiveStreamUser.uptime;
                            oldUser.status = newLiveStreamUser.status;
                            oldUser.logo = newLiveStreamUser.logo;
                        });
                    }
                }

                if (_current is not null)
                {
                    _current.HasLivestreams = AnyUserLive();
                }
            }
            catch (Exception e)
            {
                NewError(CurrentMethod.GetCurrentMethod(), e);
            }
            finally
            {
                RefreshLock.Release();
            }
        }

        public static bool AnyUserLive()
        {
            // True when at least one entry in the list has status set.
            if (CommunityStreamCollection.Any(x => x.status))
            {
                return true;
            }

            return false;
        }

        private static async Task<ObservableCollection<User>?> GetLiveStreams()
        {
            if (!MainWindowViewModel.InternetCheck.IsConnected) return null;

            // Throws when no IApiClient is registered, which the caller's catch reports.
            var api = App.Services.GetRequiredService<IApiClient>();

            var liveStreamUsers = await api.GetLiveStreamUsersAsync("livestreamuser");

            if (liveStreamUsers == null)
            {
                return null;
            }

            foreach (User? user in liveStreamUsers)
            {
                // Users whose version or url is "undefined" are never added here, but they stay in
                // the returned list.
                if (user.version == "undefined" || user.url == "undefined") continue;

                // Live users are added once, matched by name; the full fetched list, including
                // users who are not live, is returned so RefreshLiveStreams can compare against
                // it.
                if (liveStreamUsers.FirstOrDefault(obj => obj.name == user.name).status)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (CommunityStreamCollection.Any(obj => obj.name == user.name))
                            return;

                        CommunityStreamCollection.Add(user);
                    });
                }
            }

            return liveStreamUsers;
        }
    }
}
