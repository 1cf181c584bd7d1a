/*
 * Turns interface-typed template data back into concrete classes. Converting a setting always
 * yields a DefaultTemplateSetting, which TemplateService then routes to the provider whose Type is
 * IDefaultTemplateSetting.
 */
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using System;
using System.Text;

namespace Plugin.Services.Template
{
    public static class TemplateExtensions
    {
        public static Size Convert(this ITemplateSize origin)
        {
            return new Size(origin.Width, origin.Height);
        }

        public static DefaultTemplateSetting Convert(this ITemplateSetting origin)
        {
            return new DefaultTemplateSetting(origin.TemplateId, origin.Size.Convert(), origin.Opacity);
        }

    }
}
