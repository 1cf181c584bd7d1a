/*
 * Supplies the resource dictionaries embedded in this assembly by delegating to a private
 * ManifestResourceDictionariesProvider subclass created once in the constructor.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

namespace bgm.UI
{
    [Inject(LifetimeType.Singleton)]
    class GlobalResourceDictionariesProvider : IResourceDictionaryProvider
    {
        readonly IResourceDictionaryProvider internal_provider;
        public IEnumerable<ResourceDictionary> Resources => internal_provider.Resources;

        public GlobalResourceDictionariesProvider()
        {
            internal_provider = new Internal_ManifestResourceDictionariesProvider();
        }
        /// <summary>
        /// Exists only to call the base constructor with this assembly and the "resource" and
        /// "styles" arguments.
        /// </summary>
        private class Internal_ManifestResourceDictionariesProvider : ManifestResourceDictionariesProvider, IResourceDictionaryProvider
        {
            internal Internal_ManifestResourceDictionariesProvider()
                : base(new Assembly[] { typeof(GlobalResourceDictionariesProvider).Assembly }, "resource", "styles")
            {
            }
        }
    }


}
