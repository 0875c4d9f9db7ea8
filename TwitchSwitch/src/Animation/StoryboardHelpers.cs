using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Twitch_Switch.Animation
{
    /// <summary>
    /// Slide and fade animations that PageAnimations adds to a page's storyboard
    /// </summary>
    public static class StoryboardHelpers
    {
        /// <summary>
        /// Slides the element in from the right by moving its margin from offset to zero
        /// </summary>
        public static void AddSlideFromRight(Storyboard storyboard, float seconds, double offset, float decelerationRatio)
        {
            AddMarginAnimation(storyboard, seconds, new Thickness(offset, 0, -offset, 0), new Thickness(0), decelerationRatio);
        }

        /// <summary>
        /// Slides the element out to the left by moving its margin from zero to -offset
        /// </summary>
        public static void AddSlideToLeft(Storyboard storyboard, float seconds, double offset, float decelerationRatio)
        {
            AddMarginAnimation(storyboard, seconds, new Thickness(0), new Thickness(-offset, 0, offset, 0), decelerationRatio);
        }

        public static void AddFadeIn(Storyboard storyboard, float seconds)
        {
            AddOpacityAnimation(storyboard, seconds, 0, 1);
        }

        public static void AddFadeOut(Storyboard storyboard, float seconds)
        {
            AddOpacityAnimation(storyboard, seconds, 1, 0);
        }

        private static void AddMarginAnimation(Storyboard storyboard, float seconds, Thickness from, Thickness to, float decelerationRatio)
        {
            var animation = new ThicknessAnimation
            {
                Duration = new Duration(TimeSpan.FromSeconds(seconds)),
                From = from,
                To = to,
                DecelerationRatio = decelerationRatio
            };
            Storyboard.SetTargetProperty(animation, new PropertyPath(nameof(FrameworkElement.Margin)));
            storyboard.Children.Add(animation);
        }

        private static void AddOpacityAnimation(Storyboard storyboard, float seconds, double from, double to)
        {
            var animation = new DoubleAnimation
            {
                Duration = new Duration(TimeSpan.FromSeconds(seconds)),
                From = from,
                To = to
            };
            Storyboard.SetTargetProperty(animation, new PropertyPath(nameof(UIElement.Opacity)));
            storyboard.Children.Add(animation);
        }
    }
}
