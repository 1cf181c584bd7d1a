/*
 * Coordinates the registered template providers. The constructor starts a background wait on every
 * provider; once that wait ends, the service counts as ready and hands the providers to the source
 * configuration provider. Lookups go to the first provider whose Type accepts the runtime type of
 * the given setting. Readiness is a ManualResetEvent that is set once and never reset, so IsReady
 * and WaitReady stay true after loading.
 */
using Calabash.Common;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services.Template
{
    [Inject(LifetimeType.Singleton)]
    internal class TemplateService : ITemplateService
    {
        private ManualResetEvent readyEvent = new ManualResetEvent(false);
        private readonly ILogger logger;
        private readonly IEnumerable<ITemplatesProvider> templatesProviders;
        private readonly ITemplateSourceConfigureProvider templateSourceConfigureProvider;

        public TemplateService(ILoggerProvider loggerProvider, IEnumerable<ITemplatesProvider> templatesProviders, ITemplateSourceConfigureProvider templateSourceConfigureProvider)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            this.templatesProviders = templatesProviders;
            this.templateSourceConfigureProvider = templateSourceConfigureProvider;
            // Not awaited: the constructor returns at once while loading goes on in the thread
            // pool.
            LoadConfig();
        }

        private async Task LoadConfig()
        {
            await Task.Run(() =>
            {
                // With no provider collection the event is never set, so WaitReady without a
                // timeout would block.
                if (templatesProviders == null)
                {
                    return;
                }
                foreach (var templatesProvider in templatesProviders)
                {
                    // Waits with no timeout, so a single provider that never becomes ready keeps
                    // the whole service from being ready.
                    templatesProvider.WaitReady();
                }
                // The event is set before SetTemplateProviders runs, so a caller woken here can
                // briefly still get an empty list from
                // TemplateSourceConfigureProvider.GetSourceIds.
                readyEvent.Set();
                templateSourceConfigureProvider.SetTemplateProviders(templatesProviders);
            });
        }

        public bool IsReady => readyEvent.WaitOne(0);

        public ITemplateConfiguation GetTemplateConfiguation(ITemplateSetting template_setting, out ITemplate template)
        {
            template = null;
            // Example: DefaultTemplateSetting implements IDefaultTemplateSetting, so
            // DefaultTemplatesProvider matches it; when no provider matches, the result is null
            // and template stays null.
            return templatesProviders.FirstOrDefault(t => t.Type.IsAssignableFrom(template_setting.GetType()))?.GetTemplateConfiguation(template_setting, out template);
        }

        public bool WaitReady(TimeSpan? timeout = null)
        {
            if (timeout == null)
            {
                return readyEvent.WaitOne();
            }
            return readyEvent.WaitOne(timeout.Value);
        }
    }
}
