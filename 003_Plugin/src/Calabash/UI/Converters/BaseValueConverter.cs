/*
 * Base for value converters that splits producing a value from fitting it to the binding's target
 * type. The public IValueConverter.Convert calls the subclass's three-argument Convert and then
 * passes the result through ConvertToTargetValue, which uses the TypeConverter of the target type.
 * ConvertBack gets no such help and is left entirely to subclasses.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace Calabash.UI.Converters
{
    public abstract class BaseValueConverter : IValueConverter
    {
        #region Methods
        /// <summary>
        /// 子类应重写此方法而不是重写 Convert 。
        /// </summary>
        /// <param name="value">绑定到源的值。</param>
        /// <param name="parameter">要使用的转换器参数。</param>
        /// <param name="culture">要用在转换器中的区域性。</param>
        /// <returns>目标属性的值</returns>
        protected abstract object Convert(object value, object parameter, CultureInfo culture);

        /// <summary>
        /// 当在派生类中被重写时，转换绑定目标属性的值以传递给绑定源。
        /// </summary>
        /// <param name="value">绑定到源的值。</param>
        /// <param name="parameter">要使用的转换器参数。</param>
        /// <param name="culture">要用在转换器中的区域性。</param>
        /// <returns>转换后的值。如果该方法返回 null，则使用有效的 null 值。</returns>
        public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);

        /// <summary>
        /// 修改由该方法正向转换的值的类型。
        /// </summary>
        /// <param name="value">产生的绑定源值。</param>
        /// <param name="targetType">绑定目标属性的类型。</param>
        /// <returns>已转换的值</returns>
        protected object ConvertToTargetValue(object value, Type targetType)
        {
            // Null results and object targets pass through untouched.
            if (value == null || targetType == typeof(object))
            {
                return value;
            }

            object returnValue = value;
            TypeConverter typeConverter = TypeDescriptor.GetConverter(targetType);
            if (typeConverter != null)
            {
                try
                {
                    // A direct conversion from the value's own type is preferred; otherwise the
                    // value goes through its string form. Example: int 5 with a double target: the
                    // double converter accepts strings, so 5 becomes "5" and then 5.0. ConvertFrom
                    // here uses the current culture, not the binding's culture argument.
                    if (typeConverter.CanConvertFrom(value.GetType()))
                    {
                        returnValue = typeConverter.ConvertFrom(value);
                    }
                    else
                    {
                        // When the string form is not accepted, for example true with a Visibility
                        // target, where "True" is not an enum name, the exception is swallowed and
                        // the unconverted value is returned.
                        returnValue = typeConverter.ConvertFrom(value.ToString());
                    }
                }
                catch (Exception)
                {
                    // 如果转换失败，则返回原值。返回原值的方法，在绑定中是最管用的。
                }
            }

            return returnValue;
        }

        #endregion

        #region IValueConverter 成员

        /// <summary>
        /// 将绑定源的值转换为用在绑定目标中的某个值。
        /// </summary>
        /// <param name="value">绑定到源的值。</param>
        /// <param name="parameter">要使用的转换器参数。</param>
        /// <param name="culture">要用在转换器中的区域性。</param>
        /// <returns>已转换的值</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var returnValue = this.Convert(value, parameter, culture);
            return this.ConvertToTargetValue(returnValue, targetType);
        }

        #endregion
    }
}
