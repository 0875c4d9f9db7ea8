using System;
using System.Windows;
using System.Windows.Controls;
using Twitch_Switch.Animation;

namespace Twitch_Switch.Pages
{
    /// <summary>
    /// Basepage for all other pages to inherit from
    /// </summary>
    public class BasePage : Page
    {
        #region Animations

        public PageAnimation PageLoadAnimation { get; set; } = PageAnimation.SlideAndFadeInFromRight;

        public PageAnimation PageUnloadAnimation { get; set; } = PageAnimation.SlideAndFadeOutToLeft;

        /// <summary>
        /// Duration in seconds of each slide animation, passed to both the load and unload
        /// animations.
        /// </summary>
        public float SlideSeconds { get; set; } = .5f;

        #endregion

        /// <summary>
        /// Property initializers run before this body, so the default load animation is already set
        /// when it is checked here.
        /// </summary>
        public BasePage()
        {
            // page not visible in content holder
            if (PageLoadAnimation != PageAnimation.None) Visibility = Visibility.Collapsed;

            Loaded += BasePage_Loaded;
        }

        /// <summary>
        /// A loaded page plays its load animation only; the unload animation is for leaving.
        /// </summary>
        private async void BasePage_Loaded(object sender, RoutedEventArgs e)
        {
            await AnimateIn();
        }

        public async System.Threading.Tasks.Task AnimateIn()
        {
            // A page with no load animation returns here, and so does any value the switch does
            // not handle.
            if (PageLoadAnimation == PageAnimation.None) return;

            switch (PageLoadAnimation)
            {
                // new pages animating in
                case PageAnimation.SlideAndFadeInFromRight:
                    await PageAnimations.SlideAndFadeinFromRight(this, SlideSeconds);
                    break;
            }
        }

        public async System.Threading.Tasks.Task AnimateOut()
        {
            // Only the slide-to-left value animates; every other value returns without doing
            // anything.
            if (PageUnloadAnimation == PageAnimation.None) return;

            // old pages animating out
            if (PageUnloadAnimation == PageAnimation.SlideAndFadeOutToLeft)
                await PageAnimations.SlideAndFadeOutToLeft(this, SlideSeconds);
        }
    }
}
