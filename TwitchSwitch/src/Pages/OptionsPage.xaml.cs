/*
 * Shows the options page and gives its markup a new options view model to bind to.
 */
using System.Windows;
using System.Windows.Controls;
using Twitch_Switch.ViewModels;
using static Twitch_Switch.ViewModels.DashboardPageViewModel;

namespace Twitch_Switch.Pages
{
    public partial class OptionsPage : BasePage
    {
        public OptionsPage()
        {
            InitializeComponent();
            // Set after the markup loads; WPF bindings re-evaluate whenever the data context
            // changes.
            DataContext = new OptionsPageViewModel();
        }
    }
}
