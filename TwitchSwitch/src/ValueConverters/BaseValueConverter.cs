using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Twitch_Switch.ValueConverters
{
    /// <summary>
    /// A converter usable directly in XAML as a markup extension; every use gets the same
    /// instance of T.
    /// </summary>
    public abstract class BaseValueConverter<T> : MarkupExtension, IValueConverter
        where T : class, new()
    {
        private static T? Converter;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Converter ??= new T();
        }

        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}
