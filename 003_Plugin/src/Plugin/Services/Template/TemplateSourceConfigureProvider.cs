/*
 * Keeps the template providers that TemplateService passes in once they have all loaded, and lists
 * their distinct source ids. Until SetTemplateProviders runs, GetSourceIds returns an empty list
 * and WaitReady without a timeout blocks; after that call the ready event stays set.
 */
using Calabash.Common;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Plugin.Services.Template
{
    [Inject(LifetimeType.Singleton)]
    internal class TemplateSourceConfigureProvider : ITemplateSourceConfigureProvider, IBrowserSourceConfigurationProvider
    {
        private ManualResetEvent readyEvent = new ManualResetEvent(false);
        private IEnumerable<ITemplatesProvider> templatesProviders = null;

        public IEnumerable<string> GetSourceIds()
        {
            var list = new List<string>();
            // A provider whose configuration failed to load has a null Configuation and adds
            // nothing.
            if (templatesProviders != null)
            {
                foreach (var templatesProvider in templatesProviders)
                {
                    if (templatesProvider.Configuation != null)
                    {
                        var sourceId = templatesProvider.Configuation.SourceId;
                        // Keeps first-seen order and drops null and repeated ids; for example, ids
                        // "a", null, "a", "b" give ["a", "b"].
                        if (sourceId != null && !list.Any(t => t == sourceId))
                        {
                            list.Add(sourceId);
                        }
                    }
                }
            }
            return list;
        }

        public void SetTemplateProviders(IEnumerable<ITemplatesProvider> templatesProviders)
        {
            this.templatesProviders = templatesProviders;
            readyEvent.Set();
        }

        public bool WaitReady(TimeSpan? timeSpan = null)
        {
            if (timeSpan == null)
            {
                return readyEvent.WaitOne();
            }
            return readyEvent.WaitOne(timeSpan.Value);
        }
    }
}
