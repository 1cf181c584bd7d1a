/*
 * Multi-binding converter that looks up a string key in a resource object. It needs exactly two
 * bound values, the IResource first and the key second, and returns the stored value or an empty
 * string.
 */
using Calabash.Common;
using Plugin.Abstract;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace Plugin.UI.Converters
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class HelperUrlConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length != 2)
            {
                return "";
            }

            if (values[0] is IResource resource)
            {
                // This if has no braces, so the inner if is its only statement; a non-string key
                // or a failed lookup falls through to the empty-string return.
                if (values[1] is string key)

                    if (resource.TryGetValue(key,out var resValue)) 
                    {
                        return resValue;
                    }
            }
            return "";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The incoming value goes back wrapped in a one-element array; it is not split into
            // resource and key.
            return new object[] { value };
        }
    }
}
