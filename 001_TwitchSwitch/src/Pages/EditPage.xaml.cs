using System.Windows.Controls;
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
            InitializeComponent();
            DataContext = new EditPageViewModel(item);
        }
    }
}
