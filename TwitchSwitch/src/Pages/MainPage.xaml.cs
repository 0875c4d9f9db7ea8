namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : BasePage
    {
        /// <summary>
        /// Main page with no DataContext set in code.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
