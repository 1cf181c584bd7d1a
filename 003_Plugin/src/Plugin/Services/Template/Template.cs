/*
 * Describes one template as loaded from JSON: id, name, online flag, preview and content
 * addresses, default size, opacity and a type string. The fields are protected and mapped to JSON
 * names, some of which differ from the field names, and callers read them only through explicit
 * ITemplate members.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;
using System;

namespace Plugin.Services.Template
{
    public class Template : ITemplate
    {
        protected Template() { }
        public Template(string id, string name, bool online, string preview, string url, Size defaultSize, double opacity, string type)
        {
            Id = id;
            Name = name;
            Online = online;
            Preview = preview;
            Url = url;
            DefaultSize = defaultSize;
            Opacity = opacity;
            Type = type;
        }

        [JsonProperty("Id")]
        protected string Id;
        [JsonProperty("Name")]
        protected string Name;
        [JsonProperty("Online")]
        protected bool Online;
        [JsonProperty("Preview")]
        protected string Preview;
        [JsonProperty("Url")]
        protected string Url;
        /// <summary>
        /// Serialized under "Size" while exposed as ITemplate.DefaultSize.
        /// </summary>
        [JsonProperty("Size")]
        protected Size DefaultSize;
        [JsonProperty("Opacity")]
        protected double Opacity;
        /// <summary>
        /// Serialized under "TemplateType"; the interface member is Type.
        /// </summary>
        [JsonProperty("TemplateType")]
        protected string Type;
        string ITemplate.Id => Id;

        string ITemplate.Name => Name;

        bool ITemplate.Online => Online;

        string ITemplate.Preview => Preview;

        string ITemplate.Url => Url;

        ITemplateSize ITemplate.DefaultSize => DefaultSize;

        double ITemplate.Opacity => Opacity;
        string ITemplate.Type => Type;
    }
}
