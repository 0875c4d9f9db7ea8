using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using AutoUpdaterDotNET;
using Twitch_Switch.Helper;

namespace Twitch_Switch.Views
{
    /// <summary>
    /// Shows the installed and the new version with the changelog link; Install downloads and starts the
    /// installer, Later closes the window.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfoEventArgs _args;

        public UpdateWindow(UpdateInfoEventArgs args)
        {
            InitializeComponent();
            _args = args;
            Title = AutoUpdater.AppTitle;
            InstalledVersionText.Text = args.InstalledVersion.ToString();
            CurrentVersionText.Text = args.CurrentVersion;
            // The feed's changelog is optional.
            if (string.IsNullOrWhiteSpace(args.ChangelogURL)) ChangelogText.Visibility = Visibility.Collapsed;
            else ChangelogLink.NavigateUri = new Uri(args.ChangelogURL);
            if (args.Mandatory || !AutoUpdater.ShowRemindLaterButton) LaterButton.Visibility = Visibility.Collapsed;
        }

        private void ChangelogLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Once the installer starts, AutoUpdater raises ApplicationExitEvent and UpdateService shuts the
        /// program down, this window with it.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = false;
            try
            {
                await AutoUpdater.DownloadUpdate(_args);
            }
            catch (Exception ex)
            {
                Logger.Log("UpdateWindow: install failed: " + ex.Message);
                MessageBox.Show(this, ex.Message, Title);
                InstallButton.IsEnabled = true;
            }
        }
    }
}
