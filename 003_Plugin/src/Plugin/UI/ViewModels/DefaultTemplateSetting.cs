/*
 * Injectable concrete template setting view model. It passes the template, default-setting, user,
 * app-config and browser-source services to TemplateSetting, swapping the last two into the base
 * constructor's order, and then starts loading.
 */
using Calabash.UI;
using Calabash.UI.Common;
using Plugin.Abstract.ViewModels;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using Calabash.Common;
using Newtonsoft.Json;

namespace Plugin.UI.ViewModels
{
    /// <summary>
    /// 自定义模板设置插件
    /// </summary>
    [Inject]
    class DefaultTemplateSetting : TemplateSetting, IDefaultTemplateSetting
    {
        public DefaultTemplateSetting( ITemplateService templateService, IDefaultTemplateSettingService settingService, IUserService userService, IAppConfigure appConfigure, IBrowserSourceService4Template obsSourceService) : base( templateService, settingService, userService,obsSourceService,appConfigure)
        {
            // Init runs after the base constructor has attached every event handler.
            this.Init();
        }





    }
}
