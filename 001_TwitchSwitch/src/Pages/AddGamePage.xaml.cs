using System.Windows.Controls;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for AddGamePage.xaml
    /// </summary>
    public partial class AddGamePage : BasePage
    {
        /// <summary>
        /// An empty process name is the default, so the page can be opened with no process already
        /// chosen.
        /// </summary>
        public AddGamePage(string process = "")
        {
            InitializeComponent();
            DataContext = new AddGameViewModel(process);
        }
    }
}
