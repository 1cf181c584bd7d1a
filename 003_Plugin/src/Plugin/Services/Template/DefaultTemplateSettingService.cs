using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using System.Net.Http;

namespace Plugin.Services.Template
{
    /// <summary>
    /// The user's default template as a whole setting: an applied template setting replaces it.
    /// </summary>
    public class DefaultTemplateFullSetting : DefaultTemplateSetting, IFullSetting
    {
        public DefaultTemplateFullSetting(string templateId, Size size, double opacity) : base(templateId, size, opacity)
        {
        }

        public void Set(IAppSetting setting)
        {
            if (setting is ITemplateSetting templateSetting)
            {
                templateId = templateSetting.TemplateId;
                Size = Size.Create(templateSetting.Size);
                Opacity = templateSetting.Opacity;
            }
        }
    }

    /// <summary>
    /// Loads and saves the default template setting at the shop address "api:default_template_setting_url".
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class DefaultTemplateSettingProvider : BaseCloudSettingProvider<DefaultTemplateFullSetting>
    {
        public DefaultTemplateSettingProvider(ILoggerProvider loggerProvider, IHttpClientFactory httpClientFactory, IUserService userService, IConfiguration configuration) : base(loggerProvider, httpClientFactory, userService)
        {
            url = configuration["api:default_template_setting_url"];
        }

        protected override Plugin.Common.AbstractConverter GetConverter()
        {
            return null;
        }

        protected override DefaultTemplateFullSetting ResponseHandler(string json)
        {
            return DeserializeResponse<DefaultTemplateFullSetting>(json);
        }
    }

    /// <summary>
    /// The user's default template: loaded at login, the defaults (no template, no size, opacity 0)
    /// while logged out.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class DefaultTemplateSettingService : BaseSettingService<DefaultTemplateFullSetting>, IDefaultTemplateSettingService
    {
        public DefaultTemplateSettingService(ILoggerProvider loggerProvider, IUserService userService, ISettingProvider<DefaultTemplateFullSetting> settingProvider) : base(loggerProvider.GetLogger(nameof(DefaultTemplateSettingService)), userService, settingProvider)
        {
            // Without a login no query runs, and the defaults are ready as they are.
            if (!(userService.IsReady && userService.IsLogin))
            {
                readyEvent.Set();
            }
        }

        public override DefaultTemplateFullSetting GetDefaultSetting()
        {
            return new DefaultTemplateFullSetting(null, null, 0);
        }

        ITemplateSetting ITemplateSettingService.GetDefaultSetting() => GetDefaultSetting();

        public ITemplateSetting GetTemplateSetting() => sources;
    }
}
