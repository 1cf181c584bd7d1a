/*
 * A template provider that reads its configuration URL from the api:template_url configuration key
 * and starts the base class download in its constructor. The URL must be stored before LoadConfig
 * runs, because LoadConfig reads it back through GetConfigUrl; a missing key gives a null URL and
 * so a null configuration.
 */
using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Plugin.Abstract.Services.Template;
using System;
using System.Net.Http;

namespace Plugin.Services.Template
{
    [Inject(LifetimeType.Singleton)]
    internal class DefaultTemplatesProvider : TemplatesProviderBase
    {
        private string templateUrl;
        public DefaultTemplatesProvider(ILoggerProvider loggerProvider, HttpClientHelper httpClientHelper, IConfiguration configuration) : base(loggerProvider, httpClientHelper)
        {
            templateUrl = configuration["api:template_url"];
            LoadConfig();
        }
        /// <summary>
        /// TemplateService uses this to send settings that implement IDefaultTemplateSetting, such
        /// as DefaultTemplateSetting, to this provider.
        /// </summary>
        public override Type Type => typeof(Plugin.Abstract.Setting.IDefaultTemplateSetting);
        public override string GetConfigUrl()
        {
            return templateUrl;
        }
    }
}
