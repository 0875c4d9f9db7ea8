using System.Windows;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : BasePage
    {
        /// <summary>
        /// Login page with no DataContext set in code.
        /// </summary>
        public LoginPage()
        {
            InitializeComponent();
        }
    }
}
