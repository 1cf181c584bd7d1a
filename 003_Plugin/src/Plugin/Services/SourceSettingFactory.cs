/*
 * Picks one browser and one text setting provider from all registered ones and hands them out by
 * source type. For each kind the order is the IDouyin provider, then the INewOBS provider, then
 * simply the first registered; an empty set leaves the field null.
 */
using Calabash.Common;
using Plugin.Abstract.Services;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    class SourceSettingFactory : ISourceSettingFactory
    {
        private readonly IBrowserSourceSettingProvider browserSourceSetingProvider;
        private readonly ITextSourceSettingProvider textSourceSettingProvider;

        public SourceSettingFactory(System.Collections.Generic.IEnumerable<IBrowserSourceSettingProvider> sourceSetingProviders, System.Collections.Generic.IEnumerable<ITextSourceSettingProvider> textSourceSettingProviders)
        {
            // Example: given [plain, NewOBS] the NewOBS provider wins, and given [plain] alone the
            // plain one is used.
            this.browserSourceSetingProvider = sourceSetingProviders.OfType<IDouyinBrowserSourceSettingProvider>().FirstOrDefault();
            if (this.browserSourceSetingProvider == null)
            {
                this.browserSourceSetingProvider = sourceSetingProviders.OfType<INewOBSBrowserSourceSettingProvider>().FirstOrDefault();
            }
            if (this.browserSourceSetingProvider == null)
            {
                this.browserSourceSetingProvider = sourceSetingProviders.FirstOrDefault();
            }
            // Same preference order as for browser providers.
            this.textSourceSettingProvider = textSourceSettingProviders.OfType<IDouyinTextSourceSettingProvider>().FirstOrDefault();
            if (this.textSourceSettingProvider == null)
            {
                this.textSourceSettingProvider = textSourceSettingProviders.OfType<INewOBSTextSourceSettingProvider>().FirstOrDefault();
            }
            if (this.textSourceSettingProvider == null)
            {
                this.textSourceSettingProvider = textSourceSettingProviders.FirstOrDefault();
            }
        }

        public ISourceSettingProvider GetProvider(OBSSourceType type)
        {
            switch (type)
            {
                case OBSSourceType.Browser:
                    return this.browserSourceSetingProvider;
                case OBSSourceType.Text:
                    return this.textSourceSettingProvider;
            }
            // Any other source type gets null.
            return null;
        }
    }
}
