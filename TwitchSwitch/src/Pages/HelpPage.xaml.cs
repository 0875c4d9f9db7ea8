using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for HelpPage.xaml
    /// </summary>
    public partial class HelpPage : BasePage
    {
        /// <summary>
        /// This page sets no DataContext; its bindings come from the markup alone.
        /// </summary>
        public HelpPage()
        {
            InitializeComponent();
        }
    }
}
