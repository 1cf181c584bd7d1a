using Plugin.Abstract.Services;
using Plugin.Abstract.Services.Template;
using System.Collections.Generic;

namespace Plugin.Services.Template
{
    /// <summary>
    /// The source ids of the template catalogues, once TemplateService hands over the providers.
    /// </summary>
    public interface ITemplateSourceConfigureProvider : IBrowserSourceConfigurationProvider
    {
        void SetTemplateProviders(IEnumerable<ITemplatesProvider> templatesProviders);
    }
}
