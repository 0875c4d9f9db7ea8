/*
 * Wraps AutoUpdater.NET. Configure sets the updater options and event handlers once, CheckSilent
 * and CheckInteractive start a check, and OnCheckForUpdateEvent handles the result. ReportErrors
 * also serves as the mode flag: the value set by the latest Check call decides whether a found
 * update opens UpdateWindow or only raises the main window's ShowUpdate alert.
 */
using System;
using System.Windows;
using AutoUpdaterDotNET;
using Twitch_Switch.Views;

namespace Twitch_Switch.Helper
{
    public static class UpdateService
    {
        private static readonly string UpdateXmlUrl = ServerAddress.Backend("https://updates.example/app/update.xml");
        /// <summary>
        /// Guards Configure so the handlers are attached only once; subscribing a second time would
        /// run each handler twice per check.
        /// </summary>
        private static bool _configured;

        public static void Configure()
        {
            if (_configured) return;
            _configured = true;

            AutoUpdater.AppTitle = "Twitch Switch";
            AutoUpdater.Mandatory = false;
            AutoUpdater.UpdateMode = Mode.Normal;
            AutoUpdater.RunUpdateAsAdmin = false;
            AutoUpdater.ShowSkipButton = true;
            AutoUpdater.ShowRemindLaterButton = true;
            AutoUpdater.Synchronous = false;
            AutoUpdater.ReportErrors = false;

            AutoUpdater.CheckForUpdateEvent += OnCheckForUpdateEvent;
            // Raised by the updater when the running app has to close for the update to proceed.
            AutoUpdater.ApplicationExitEvent += OnApplicationExit;
            Logger.Log("UpdateService configured. Subscribed exit handler.");
        }

        private static void OnApplicationExit()
        {
            Logger.Log("UpdateService: ApplicationExitEvent FIRED");
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    // Shutdown has to run on the UI thread, so calls from other threads are queued
                    // on the dispatcher. Without an Application, or if shutting down throws, the
                    // process exits directly.
                    if (app.Dispatcher.CheckAccess()) app.Shutdown();
                    else app.Dispatcher.BeginInvoke(new Action(() => app.Shutdown()));
                }
                else
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("OnApplicationExit failed: " + ex.Message);
                Environment.Exit(0);
            }
        }

        /// <summary>Startup check: raises the visual alert only, shows no window.</summary>
        public static void CheckSilent()
        {
            Configure();
            // Read back in OnCheckForUpdateEvent so that no window is opened.
            AutoUpdater.ReportErrors = false;
            AutoUpdater.Start(UpdateXmlUrl);
        }

        /// <summary>Manual check: opens the UpdateWindow if a newer version exists.</summary>
        public static void CheckInteractive()
        {
            Configure();
            AutoUpdater.ReportErrors = true;
            AutoUpdater.Start(UpdateXmlUrl);
        }

        /// <summary>
        /// A null result, an error, or no newer version is only logged. An available update always
        /// sets ShowUpdate, and a dialog follows only after an interactive check.
        /// </summary>
        private static void OnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args == null) { Logger.Log("UpdateService: check failed (no response)"); return; }
            if (args.Error != null) { Logger.Log("UpdateService error: " + args.Error.Message); return; }

            Logger.Log($"Installed: {args.InstalledVersion} | Latest: {args.CurrentVersion}");
            if (!args.IsUpdateAvailable) return;

            ViewModels.MainWindowViewModel.Instance.ShowUpdate = true;

            // Since the check runs asynchronously, the dialog is marshalled to the UI thread;
            // Invoke blocks until the modal window closes.
            if (AutoUpdater.ReportErrors)
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    var win = new UpdateWindow(args) { Owner = Application.Current?.MainWindow };
                    win.ShowDialog();
                });
        }
    }
}
