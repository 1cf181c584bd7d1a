/*
 * The root of the template JSON that TemplatesProviderBase downloads: a source id, maximum and
 * minimum sizes, the template list and the categories. Each piece sits in a protected field tagged
 * with its JSON name and is read through explicit ITemplateConfiguation members. The
 * List<Template> and List<TemplateCategory> fields are returned as IEnumerable of their
 * interfaces, as the same list objects.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using System.Collections.Generic;

namespace Plugin.Services.Template
{
    public class TemplateConfiguation : ITemplateConfiguation
    {
        protected TemplateConfiguation()
        {

        }
        public TemplateConfiguation(string _sourceId, Size _maxSize, Size _minSize, List<Template> tempaltes, List<TemplateCategory> categories)
        {
            SourceId = _sourceId;
            MaxSize = _maxSize;
            MinSize = _minSize;
            Templates = tempaltes;
            Categories = categories;
        }
        [JsonProperty("SourceId")]
        protected string SourceId;
        [JsonProperty("MaxSize")]
        protected readonly Size MaxSize;
        [JsonProperty("MinSize")]
        protected readonly Size MinSize;
        /// <summary>
        /// The JSON key "List" holds the templates that
        /// TemplatesProviderBase.GetTemplateConfiguation searches by Id.
        /// </summary>
        [JsonProperty("List")]
        protected readonly List<Template> Templates;
        [JsonProperty("Categories")]
        protected readonly List<TemplateCategory> Categories;

        string ITemplateConfiguation.SourceId => SourceId;

        ITemplateSize ITemplateConfiguation.MaxSize => MaxSize;

        ITemplateSize ITemplateConfiguation.MinSize => MinSize;

        IEnumerable<ITemplate> ITemplateConfiguation.Templates => Templates;

        IEnumerable<ITemplateCategory> ITemplateConfiguation.Categories => Categories;
    }
}
