namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Interaction logic for PromoPage.xaml
    /// </summary>
    public partial class PromoPage : BasePage
    {
        /// <summary>
        /// Promo page with no DataContext set in code.
        /// </summary>
        public PromoPage()
        {
            InitializeComponent();
        }
    }
}
