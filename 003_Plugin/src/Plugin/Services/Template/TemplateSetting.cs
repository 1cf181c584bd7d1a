/*
 * The abstract base for a template choice: template id, size and opacity, kept in JSON-mapped
 * protected fields and read through explicit ITemplateSetting members. The parameterless
 * constructor is private, so derived classes must call the three-argument one.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;

namespace Plugin.Services.Template
{
    public abstract class TemplateSetting : ITemplateSetting
    {
        private TemplateSetting()
        {
        }
        protected TemplateSetting(string templateId, Size size, double opacity)
        {
            this.templateId = templateId;
            Size = size;
            Opacity = opacity;
        }
        [JsonProperty("TemplateId")]
        protected string templateId;
        [JsonProperty("Size")]
        protected Size Size;
        [JsonProperty("Opacity")]
        protected double Opacity;

        string ITemplateSetting.TemplateId => templateId;
        ITemplateSize ITemplateSetting.Size => Size;

        double ITemplateSetting.Opacity => Opacity;
    }
}
