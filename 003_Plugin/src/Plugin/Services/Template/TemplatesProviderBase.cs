/*
 * The base for template providers that download a TemplateConfiguation as JSON from a URL supplied
 * by the subclass. LoadConfig stores the result in Configuation and then sets the ready event. The
 * base constructor does not call LoadConfig, so each subclass must call it once it can answer
 * GetConfigUrl. Lookups by setting never wait: they return null until loading has finished.
 */
using Calabash.Common;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services.Template
{
    public abstract class TemplatesProviderBase : ITemplatesProvider
    {
        protected readonly ILogger logger;
        protected readonly HttpClientHelper httpClientHelper;
        protected readonly ManualResetEvent readyEvent = new ManualResetEvent(false);

        public TemplatesProviderBase(ILoggerProvider loggerProvider, HttpClientHelper httpClientHelper)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            this.httpClientHelper = httpClientHelper;
        }

        protected virtual async Task LoadConfig()
        {
            Configuation = await GetTemplateConfiguation().ConfigureAwait(false);
            // Runs whether or not a configuration arrived, because failures come back as null; a
            // provider can therefore be ready with a null Configuation.
            readyEvent.Set();
        }

        public virtual async Task<ITemplateConfiguation> GetTemplateConfiguation()
        {
            var url = GetConfigUrl();
            if (string.IsNullOrEmpty(url))
            {
                // An empty or missing URL skips the request and yields no configuration.
                return null;
            }
            try
            {
                return await httpClientHelper.Get<TemplateConfiguation>(url);
            }
            catch (Exception ex)
            {
                // Request and JSON errors are logged and turned into a null result instead of an
                // exception.
                logger.Error($"GetTemplates err. msg {ex.Message}");
            }
            return null;
        }
        public ITemplateConfiguation Configuation { get; protected set; } = null;
        public bool IsReady => readyEvent.WaitOne(0);
        public virtual ITemplateConfiguation GetTemplateConfiguation(ITemplateSetting setting, out ITemplate template)
        {
            template = null;
            // TimeSpan.Zero only checks the event, so a provider that is still loading answers
            // null instead of blocking the caller.
            if (setting == null || !WaitReady(TimeSpan.Zero))
            {
                return null;
            }
            if (string.IsNullOrEmpty(setting.TemplateId))
            {
                // An empty template id asks for the whole configuration, with template left null.
                return Configuation;
            }
            if (Configuation != null)
            {
                if (Configuation.Templates != null)
                {
                    // Ids are compared with ==, so case matters. Example: a setting id of "a1"
                    // finds the template with Id "a1" and returns the configuration with it; no
                    // match returns null.
                    template = Configuation.Templates.FirstOrDefault(t => t.Id == setting.TemplateId);
                    if (template != null)
                    {
                        return Configuation;
                    }
                }
            }
            return null;
        }

        public virtual bool WaitReady(TimeSpan? timeout = null)
        {
            if (timeout == null)
            {
                return readyEvent.WaitOne();
            }
            return readyEvent.WaitOne(timeout.Value);
        }

        public abstract string GetConfigUrl();

        public abstract Type Type { get; }
    }
}
