/*
 * Declares attributes that mark methods as named actions and mark classes for container
 * registration. A class's attribute carries a lifetime, an optional service key type and key, and
 * an environment variable name.
 */
using System;

namespace Calabash.Common
{

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class ActionAttribute : Attribute
    {
        /// <summary>
        /// Marks a method with a name; only the name is stored.
        /// </summary>
        public ActionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }


    /// <summary>
    /// IOC注入Attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited =false)]
    public class InjectAttribute : Attribute
    {
        /// <summary>
        /// 参考Attribute
        /// </summary>
        /// <param name="lifetime">注入类型</param>
        /// <param name="keyType">key类型</param>
        /// <param name="key">key名称</param>
        /// <param name="disable_environmentVariable">启用的环境变量，除非环境变量为0，false，null等空类型未声明，或者声明为1,trun，true，有效，其余状态是不会被注入容器中</param>
        public InjectAttribute(LifetimeType lifetime, Type keyType, string key,string disable_environmentVariable=null)
        {
            // Lifetime and the variable name are fixed by the constructor, while KeyType and Key
            // can still be changed through their setters.
            Lifetime = lifetime;
            KeyType = keyType;
            Key = key;
            // The environment variable name is stored as given; the attribute does not read the
            // variable itself.
            DisableEnvironmentVariable = disable_environmentVariable;
        }


        /// <summary>
        /// 参考Attribute
        /// </summary>
        /// <param name="lifetime">注入类型</param>
        /// <param name="environmentVariable">启用的环境变量，除非环境变量为0，false，null等空类型未声明，或者声明为1,trun，true，有效，其余状态是不会被注入容器中</param>
        public InjectAttribute(LifetimeType lifetime=LifetimeType.Singleton,string environmentVariable=null):this(lifetime,null,null, environmentVariable)
        {

        }

        /// <summary>
        /// This shorthand sets the InstancePerDependency lifetime along with the key type and key,
        /// and leaves the variable name null.
        /// </summary>
        public InjectAttribute(Type keyType, string key) : this(LifetimeType.InstancePerDependency, keyType, key) { }

        /// <summary>
        /// key类型
        /// </summary>
        public Type KeyType { get; set; }
        /// <summary>
        /// An alias: reading or writing ServiceType reads or writes KeyType.
        /// </summary>
        public Type ServiceType { get => KeyType; set => KeyType = value; }
        /// <summary>
        /// 注入Key值
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 注入类型
        /// </summary>
        public LifetimeType Lifetime { get; }
        /// <summary>
        /// 启用的环境变量
        /// </summary>
        public string DisableEnvironmentVariable { get; }
    }
}
