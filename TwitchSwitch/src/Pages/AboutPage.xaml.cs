/*
 * Builds the page's XAML-defined controls, then binds them to a fresh AboutPageViewModel.
 */
using System.Windows;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaktionslogik für AboutPage.xaml
    /// </summary>
    public partial class AboutPage : BasePage
    {
        public AboutPage()
        {
            InitializeComponent();
            DataContext = new AboutPageViewModel();
        }
    }
}
