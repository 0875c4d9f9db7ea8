/*
 * A WPF Button subclass that adds no behaviour of its own and only carries display data as
 * dependency properties: two images, a colour, text fields and several Visibility switches.
 * Because they are dependency properties, XAML, styles, templates and data bindings can set and
 * read them. Each one follows the same pattern: a static registration that sets the property's
 * type and default, plus a CLR wrapper that calls GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Twitch_Switch.Controls;

public class GamesButton : Button
{
    /// <summary>
    /// The string passed to Register must match the wrapper's name ("ImageSource"), or XAML and
    /// bindings that use that name will not find the property. The null default means no image is
    /// shown until a value is set.
    /// </summary>
    public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
        "ImageSource", typeof(ImageSource), typeof(GamesButton), new UIPropertyMetadata(null));

    public ImageSource ImageSource
    {
        // XAML, bindings and styles set the value through the dependency property system and skip
        // this wrapper, so logic added to the getter or setter would not run in those cases.
        get => (ImageSource)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public static readonly DependencyProperty LogoSourceProperty = DependencyProperty.Register(
        "LogoSource", typeof(ImageSource), typeof(GamesButton), new UIPropertyMetadata(null));

    public ImageSource LogoSource
    {
        get => (ImageSource)GetValue(LogoSourceProperty);
        set => SetValue(LogoSourceProperty, value);
    }

    /// <summary>
    /// default(Color) has every channel at 0, including alpha, so the colour stays fully
    /// transparent until a value is set.
    /// </summary>
    public static readonly DependencyProperty MyColorProperty = DependencyProperty.Register(
        "MyColor", typeof(Color), typeof(GamesButton), new UIPropertyMetadata(default(Color)));

    public Color MyColor
    {
        get => (Color)GetValue(MyColorProperty);
        set => SetValue(MyColorProperty, value);
    }

    /// <summary>
    /// The property is registered as a string, not a bool, so consumers get text and the default is
    /// null.
    /// </summary>
    public static readonly DependencyProperty MyIsDisableProperty =
        DependencyProperty.Register("MyIsDisable", typeof(string), typeof(GamesButton),
            new UIPropertyMetadata(null));

    public string MyIsDisable
    {
        get => (string)GetValue(MyIsDisableProperty);
        set => SetValue(MyIsDisableProperty, value);
    }

    /// <summary>
    /// This one and the other Visibility properties below default to Visible, so their elements
    /// show until a value of Hidden or Collapsed is set.
    /// </summary>
    public static readonly DependencyProperty GridVisibilityProperty = DependencyProperty.Register(
        "GridVisibility", typeof(Visibility), typeof(GamesButton), new UIPropertyMetadata(Visibility.Visible));

    public Visibility GridVisibility
    {
        get => (Visibility)GetValue(GridVisibilityProperty);
        set => SetValue(GridVisibilityProperty, value);
    }

    public static readonly DependencyProperty UpdateBtnVisibilityProperty =
        DependencyProperty.Register("UpdateBtnVisibility", typeof(Visibility), typeof(GamesButton),
            new UIPropertyMetadata(Visibility.Visible));

    public Visibility UpdateBtnVisibility
    {
        get => (Visibility)GetValue(UpdateBtnVisibilityProperty);
        set => SetValue(UpdateBtnVisibilityProperty, value);
    }

    public static readonly DependencyProperty ButtonsVisibilityProperty =
        DependencyProperty.Register("ButtonsVisibility", typeof(Visibility), typeof(GamesButton),
            new UIPropertyMetadata(Visibility.Visible));

    public Visibility ButtonsVisibility
    {
        get => (Visibility)GetValue(ButtonsVisibilityProperty);
        set => SetValue(ButtonsVisibilityProperty, value);
    }

    public static readonly DependencyProperty PromoBannerVisibilityProperty =
        DependencyProperty.Register("PromoBannerVisibility", typeof(Visibility), typeof(GamesButton),
            new UIPropertyMetadata(Visibility.Visible));

    public Visibility PromoBannerVisibility
    {
        get => (Visibility)GetValue(PromoBannerVisibilityProperty);
        set => SetValue(PromoBannerVisibilityProperty, value);
    }

    /// <summary>
    /// Unlike the other visibility properties (Visible by default), this one defaults to Collapsed,
    /// so the new-promo marker stays hidden unless a value is set.
    /// </summary>
    public static readonly DependencyProperty NewPromoVisibilityProperty =
        DependencyProperty.Register("NewPromoVisibility", typeof(Visibility), typeof(GamesButton),
            new UIPropertyMetadata(Visibility.Collapsed));

    public Visibility NewPromoVisibility
    {
        get => (Visibility)GetValue(NewPromoVisibilityProperty);
        set => SetValue(NewPromoVisibilityProperty, value);
    }

    public static readonly DependencyProperty UptimeProperty =
        DependencyProperty.Register("Uptime", typeof(string), typeof(GamesButton),
            new UIPropertyMetadata(null));

    public string Uptime
    {
        get => (string)GetValue(UptimeProperty);
        set => SetValue(UptimeProperty, value);
    }

    /// <summary>
    /// Title and Category use plain PropertyMetadata rather than UIPropertyMetadata. With only a
    /// null default given, the two behave the same, because UIPropertyMetadata just adds an option
    /// to prohibit animation.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register("Title", typeof(string), typeof(GamesButton), new PropertyMetadata(null));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    
    public static readonly DependencyProperty CategoryProperty =
        DependencyProperty.Register("Category", typeof(string), typeof(GamesButton), new PropertyMetadata(null));

    public string Category
    {
        get => (string)GetValue(CategoryProperty);
        set => SetValue(CategoryProperty, value);
    }

    /// <summary>
    /// Despite its name this is a Visibility value, not a bool, and it defaults to Visible.
    /// </summary>
    public static readonly DependencyProperty ShowUserLiveStreamProperty =
        DependencyProperty.Register("ShowUserLiveStream", typeof(Visibility), typeof(GamesButton),
            new PropertyMetadata(Visibility.Visible));

    public Visibility ShowUserLiveStream
    {
        get => (Visibility)GetValue(ShowUserLiveStreamProperty);
        set => SetValue(ShowUserLiveStreamProperty, value);
    }
}
