/*
 * Evaluates a Spring.NET expression, given as the converter parameter, against the bound value or,
 * for multi-bindings, against the array of bound values. An empty or non-string parameter passes
 * the input through unchanged, and a failing evaluation returns the input instead of throwing.
 * Single-value results are fitted to the target type by the base class's Convert; multi-value
 * results are fitted in this class directly.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Spring.Expressions;

namespace Calabash.UI.Converters
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class ExpressionConverter : BaseValueConverter, IMultiValueConverter
    {
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Back conversion for multi-bindings evaluates nothing: the target value becomes a
            // one-element array.
            return new object[] { value };
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var expression = parameter as string;
            if (string.IsNullOrEmpty(expression))
            {
                return value;
            }

            try
            {
                // The same expression is evaluated on the way back, with the target value as its
                // root.
                value = Spring.Expressions.ExpressionEvaluator.GetValue(value, expression);
            }
            catch
            {
                return value;
            }

            return value;
        }

        protected override object Convert(object value, object parameter, CultureInfo culture)
        {
            var expression = parameter as string;
            if (string.IsNullOrEmpty(expression))
            {
                return value;
            }

            try
            {
                value = Spring.Expressions.ExpressionEvaluator.GetValue(value, expression);
            }
            catch
            {
            }

            return value;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
            {
                // A null or empty array is returned as is.
                return values;
            }
            var expression = parameter as string;
            if (string.IsNullOrEmpty(expression))
            {
                return values;
            }

            try
            {
                // The expression's root object is the whole values array, not a single element.
                var value = ExpressionEvaluator.GetValue(values, expression);
                return this.ConvertToTargetValue(value, targetType);
            }
            catch (Exception)
            {
            }

            // An evaluation error returns the original array instead of a converted value.
            return values;
        }
    }
}
