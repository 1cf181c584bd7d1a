/*
 * Stores the binding name for a property or field, kept exactly as passed.
 */
using System;

namespace Calabash.Common
{
    /// <summary>
    /// 指定对象属性绑定的名称，一般用在配置绑定时
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)] 
    public class PropertyNameAttribute : Attribute
    {
        public PropertyNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
