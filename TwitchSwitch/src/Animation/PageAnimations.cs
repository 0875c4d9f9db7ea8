using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Twitch_Switch.Animation
{
    /// <summary>
    /// Extension methods that adds fade and slide animations to a Page
    /// when navigating between Pages
    /// </summary>
    public static class PageAnimations
    {
        /// <summary>
        /// Slides and fades in a Page from right to left
        /// with a set time in seconds
        /// </summary>
        public static async Task SlideAndFadeinFromRight(this Page page, float seconds)
        {
            // Slide and fade share one storyboard so both start on the same tick.
            var s = new Storyboard();
            StoryboardHelpers.AddSlideFromRight(s, seconds, page.WindowWidth, 0.9f);
            StoryboardHelpers.AddFadeIn(s, seconds);
            s.Begin(page);
            // Visibility is set after Begin, so the page appears only once the animation is
            // running.
            page.Visibility = Visibility.Visible;
            
            // The cast truncates, so 0.3 s waits 300 ms but 0.0005 s waits 0 ms.
            await Task.Delay((int)(seconds * 1000));
        }
        
        /// <summary>
        /// Slides and fades out a Page to the left
        /// with a set time in seconds
        /// </summary>
        public static async Task SlideAndFadeOutToLeft(this Page page, float seconds)
        {
            var s = new Storyboard();
            StoryboardHelpers.AddSlideToLeft(s, seconds, page.WindowWidth, 0.9f);
            StoryboardHelpers.AddFadeOut(s, seconds);
            s.Begin(page);
            // Also sets Visible, so a page hidden beforehand still shows while it slides out.
            page.Visibility = Visibility.Visible;
            
            await Task.Delay((int)(seconds * 1000));
        }
    }
}
