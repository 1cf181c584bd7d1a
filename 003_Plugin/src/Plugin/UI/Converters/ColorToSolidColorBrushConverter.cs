/*
 * Converts a WPF Color into a new SolidColorBrush for binding, and converts back by reading the
 * brush's Color; a null value passes through unchanged in both directions.
 */
using System;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Media;

namespace Plugin.UI.Converters
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class ColorToSolidColorBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value == null) 
            {
                return value;
            }
            // The unboxing cast needs value to be a boxed Color; any other type throws
            // InvalidCastException.
            return new SolidColorBrush((Color)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return value;
            }
            return ((SolidColorBrush)value).Color;
        }
    }
}
