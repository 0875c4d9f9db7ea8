using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Twitch_Switch.AppSettings;
using Twitch_Switch.Chat;
using Twitch_Switch.Files;
using Twitch_Switch.Internet;
using Twitch_Switch.IoC;
using Twitch_Switch.Logging;
using Twitch_Switch.OBS;
using Twitch_Switch.Pages;
using Twitch_Switch.Promotions;
using Twitch_Switch.Properties;
using Twitch_Switch.Remote;
using Twitch_Switch.TokenGenerator;
using Twitch_Switch.Twitch;
using Twitch_Switch.ViewModels;
using Twitch_Switch.Views;

namespace Twitch_Switch
{
    /// <summary>
    /// Start of the program: builds the services, opens the main window and starts what runs in
    /// the background.
    /// </summary>
    public partial class App : Application
    {
        public static IServiceProvider? Services { get; private set; }

        private System.Windows.Forms.NotifyIcon? _trayIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var services = new ServiceCollection();
            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddSingleton<IPathProvider, PathProvider>();
            services.AddSingleton<ILoggerService, LoggerService>();
            services.AddSingleton<IFileService, FileService>();
            services.AddSingleton<IInternetService, InternetService>();
            services.AddSingleton<ITwitchApiService, TwitchApiService>();
            services.AddSingleton<IApiClient, ApiClient>();
            services.AddSingleton(sp => new TwitchTokenGenerator(
                sp.GetRequiredService<IApiClient>(), sp.GetRequiredService<ILoggerService>(), Models.ClientID.ID));
            services.AddSingleton<IObsService, ObsService>();
            services.AddSingleton<IRemoteClient, RemoteClient>();
            services.AddSingleton<IPromotionService, PromotionService>();
            services.AddSingleton<IChatService, ChatService>();
            services.AddSingleton<IPasswordVault, PasswordVault>();
            Services = services.BuildServiceProvider();

            IoContainer.Setup();

            // The view model reads the main window while it is built, so the window comes first.
            var window = new MainWindow();
            IoContainer.Register(window);
            var viewModel = new MainWindowViewModel();
            window.DataContext = viewModel;
            window.MainFrame.Navigate(new MainPage());
            window.Show();

            CreateTrayIcon(viewModel.CommandModel);
            StartBackground();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _trayIcon?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// The way back to a window minimized to the tray (MinimizeToTray hides it from the
        /// taskbar).
        /// </summary>
        private void CreateTrayIcon(Commands.CommandsViewModel commands)
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Show", null, (s, a) => commands.ShowCommand.Execute(null));
            menu.Items.Add("Exit", null, (s, a) => commands.ExitCommand.Execute(null));

            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "Twitch Switch",
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, a) => commands.ShowCommand.Execute(null);
        }

        /// <summary>
        /// The remote client keeps retrying until it connects, so the OBS connection does not
        /// wait for it. The chat overlay opens after the main window, which stays the MainWindow.
        /// </summary>
        private static void StartBackground()
        {
            var services = Services!;
            Run("RemoteClient.StartAsync", services.GetRequiredService<IRemoteClient>().StartAsync());

            if (Settings.Default.ObsAutoConnect)
                Run("ObsService.ConnectAsync", services.GetRequiredService<IObsService>().ConnectAsync(
                    Settings.Default.ObsHost, Settings.Default.ObsPort, services.GetRequiredService<IPasswordVault>().ObsPassword));

            ChatOverlayHost.Start(services.GetRequiredService<IChatService>());
        }

        private static async void Run(string context, Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Helper.Error.NewError(context, ex);
            }
        }
    }
}
