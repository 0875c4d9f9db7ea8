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
    }
}
