namespace Twitch_Switch.Animation
{
    /// <summary>
    /// Page Animations for when a new Page gets navigated to 
    /// </summary>
    public enum PageAnimation
    {
        /// <summary>
        /// None is zero, so an unset value of this type means no animation.
        /// </summary>
        None,
        SlideAndFadeInFromRight,
        SlideAndFadeOutToLeft,
    }
}
