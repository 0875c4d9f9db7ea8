/*
 * Resolves objects from the IoC container by a string key, so XAML bindings can fetch the
 * application view model or main window by name.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Globalization;

using Twitch_Switch.IoC;
using Twitch_Switch.ViewModels;
using Twitch_Switch.Views;

namespace Twitch_Switch.ValueConverters
{
    public class IoCConverter : BaseValueConverter<IoCConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((string)value)
            {
                case "ApplicationViewModel":
                    return IoContainer.Get<ApplicationViewModel>();

                case "MainWindow":
                    return IoContainer.Get<MainWindow>();
            }
            // A null key matches no case and lands here, as does any unknown key; an attached
            // debugger breaks, and the binding gets null.
            Debugger.Break();
            return null;
        }

         public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: writing back through this converter throws.
            throw new NotImplementedException();
        }
    }
}
