/*
 * The lifetimes the Inject attribute takes: one shared instance, or one per resolution.
 */
namespace Calabash.Common
{
    /// <summary>
    /// 注入的生命周期
    /// </summary>
    public enum LifetimeType
    {
        Singleton,
        InstancePerDependency
    }
}
