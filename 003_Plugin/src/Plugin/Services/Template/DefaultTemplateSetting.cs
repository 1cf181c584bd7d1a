/*
 * A concrete TemplateSetting that implements IDefaultTemplateSetting, so TemplateService routes it
 * to DefaultTemplatesProvider.
 */
using Plugin.Abstract.Setting;

namespace Plugin.Services.Template
{
    public class DefaultTemplateSetting : TemplateSetting, IDefaultTemplateSetting
    {
        public DefaultTemplateSetting(string templateId, Size size, double opacity) : base(templateId, size, opacity)
        {
        }
    }
}
