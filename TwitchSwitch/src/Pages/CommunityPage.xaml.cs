using System.Windows;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for CommunityPage.xaml
    /// </summary>
    public partial class CommunityPage : BasePage
    {
        /// <summary>
        /// This page sets no DataContext, so its bindings rely on whatever the markup provides.
        /// </summary>
        public CommunityPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// "loaded" refreshes the list and starts the timer; any other value stops it.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ((CommunityPageViewModel)DataContext).LoadedCommand.Execute("loaded");
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ((CommunityPageViewModel)DataContext).LoadedCommand.Execute("unloaded");
        }
    }
}
