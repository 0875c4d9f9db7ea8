/*
 * Tells whether an object's runtime type name appears in a pipe-separated list, so a multi-binding
 * can switch content per page view model.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows.Data;

namespace Twitch_Switch.ValueConverters
{
    public class PageTypeMatchConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] -> object whose type name is matched
            // values[1] -> "typeof(FirstVM).Name|typeof(SecondVM).Name"
            if (values.Length < 2 || values[0] == null || values[1] is not string spec || spec.Length == 0)
                return false;

            // Only the short type name is compared, without its namespace, so same-named types
            // from different namespaces both match.
            var current = values[0].GetType().Name;
            // The comparison is case-sensitive and each entry is trimmed, so "A | B" matches a
            // type named B.
            return spec.Split('|').Any(n => string.Equals(n.Trim(), current, StringComparison.Ordinal));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
