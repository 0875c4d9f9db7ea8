using System.Windows.Controls;
using System.Windows.Input;
using Twitch_Switch.Models;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for EditPage.xaml
    /// </summary>
    public partial class EditPage : BasePage
    {
        /// <summary>
        /// The game entry is passed to the view model, which does the editing.
        /// </summary>
        public EditPage(UserGames item)
        {
            // The view model replaces the category search list, so it is made before the bindings read it.
            DataContext = new EditPageViewModel(item);
            InitializeComponent();
        }

        /// <summary>
        /// Searches the Twitch categories for the text typed so far.
        /// </summary>
        private void Category_KeyUp(object sender, KeyEventArgs e)
        {
            ((EditPageViewModel)DataContext).CommandModel.CategoryKeyDownCommand.Execute(((ComboBox)sender).Text);
        }

        /// <summary>
        /// A selected title can be removed from the history.
        /// </summary>
        private void TitleListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((EditPageViewModel)DataContext).CommandModel.TitleListViewSelectionChangedCommand.Execute(((ListView)sender).SelectedItem);
        }
    }
}
