using System.Windows;
using System.Windows.Controls;
using Internet.Core.Twitch;
using Twitch_Switch.Updates;
using Twitch_Switch.Models;
using Twitch_Switch.Windows;
using static Twitch_Switch.ViewModels.DashboardViewModel;
using Twitch_Switch.Common.Utilities;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for DashboardPage.xaml
    /// </summary>
    public partial class DashboardPage : BasePage
    {
        /// <summary>
        /// No DataContext is set here, so the dashboard's bindings depend on its markup.
        /// </summary>
        public DashboardPage()
        {
            InitializeComponent();
        }
    }
}
