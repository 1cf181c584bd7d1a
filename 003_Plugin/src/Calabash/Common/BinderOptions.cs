/*
 * Holds two switches that widen which properties an object binder may fill.
 */
namespace Calabash.Common
{
    public class BinderOptions
    {
        /// <summary>
        /// 允许绑定非public的属性
        /// </summary>
        public bool BindNonPublicProperties { get; set; }

        /// <summary>
        /// 允许绑定有指定的属性
        /// </summary>
        public bool BindPropertiesWithAttribute { get; set; }
    }
}
