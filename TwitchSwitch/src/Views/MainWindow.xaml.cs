using System.Windows;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Views
{
    /// <summary>
    /// The main window; its content binds MainWindowViewModel and MainFrame shows the pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The window's own events run the view model's commands.
            SizeChanged += (s, e) => (DataContext as MainWindowViewModel)?.CommandModel.SizeChangedCommand.Execute(null);
            Closing += (s, e) => (DataContext as MainWindowViewModel)?.CommandModel.ClosingCommand.Execute(null);
        }
    }
}
