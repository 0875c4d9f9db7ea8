/*
 * Computes a tile width that splits the available width evenly into as many columns of roughly the
 * ideal width as fit.
 */
using System;
using System.Globalization;

namespace Twitch_Switch.ValueConverters
{
    public class TileWidthConverter : BaseValueConverter<TileWidthConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // NaN fails the <= 0 test, so it needs its own check; WPF reads a NaN width as
            // automatic.
            if (value is not double availableWidth || availableWidth <= 0 || double.IsNaN(availableWidth))
                return double.NaN;

            var idealWidth = 147.0;
            if (parameter != null)
                double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out idealWidth);

            // For example, 500 with the default 147 gives floor(3.40) = 3 columns and
            // floor(166.67) = 166; Max keeps narrow widths at one full-width column.
            var columns = Math.Max(1, Math.Floor(availableWidth / idealWidth));
            return Math.Floor(availableWidth / columns);
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
