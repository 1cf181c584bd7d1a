/*
 * Registers a singleton version provider whose base receives this assembly's simple name.
 */
using Calabash.Common;
using Calabash.Common.Messages;

namespace obsplus.UI
{
    [Inject(LifetimeType.Singleton)]
    public class AppVersionProvider : VersionProvider
    {
        public AppVersionProvider(IApplicationHostConfigure hostConfigure) : base(typeof(AppVersionProvider).Assembly.GetName().Name)
        {
        }
    }
}
