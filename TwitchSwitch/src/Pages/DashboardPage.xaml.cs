using System.Windows;
using System.Windows.Controls;
using Twitch_Switch.Models;
using static Twitch_Switch.ViewModels.DashboardPageViewModel;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for DashboardPage.xaml
    /// </summary>
    public partial class DashboardPage : BasePage
    {
        /// <summary>
        /// No DataContext is set here, so the dashboard's bindings depend on its markup.
        /// </summary>
        public DashboardPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The view model's own commands take the page's events: "loaded" starts the 30-second
        /// refresh, any other value stops it.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e) => Instance.LoadedCommand.Execute("loaded");

        private void Page_Unloaded(object sender, RoutedEventArgs e) => Instance.LoadedCommand.Execute("unloaded");

        /// <summary>
        /// While the title box has the focus the title is not overwritten; "True" lets it update again.
        /// </summary>
        private void TitleBox_FocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue) Instance.GotKeyboardFocusCommand.Execute("");
            else Instance.LostKeyboardFocusCommand.Execute("True");
        }

        /// <summary>
        /// While the raid box has the focus the list of live channels is not replaced.
        /// </summary>
        private void RaidBox_FocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue) Instance.GotKeyboardFocusCommand.Execute("host");
            else Instance.LostKeyboardFocusCommand.Execute("");
        }
    }
}
