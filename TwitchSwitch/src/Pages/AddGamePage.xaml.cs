using System.Windows.Controls;
using System.Windows.Input;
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

        /// <summary>
        /// Searches the Twitch categories for the text typed so far.
        /// </summary>
        private void Category_KeyUp(object sender, KeyEventArgs e)
        {
            ((AddGameViewModel)DataContext).CommandModel.CategoryKeyDownCommand.Execute(((ComboBox)sender).Text);
        }
    }
}
