/*
 * A named group of templates whose JSON "List" entry holds template ids. TemplateList hands out
 * the stored list itself as IEnumerable<string>, so a null list given to the constructor reaches
 * callers as null.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;
using System.Collections.Generic;

namespace Plugin.Services.Template
{
    public class TemplateCategory : ITemplateCategory
    {
        public TemplateCategory(string id, string name, List<string> templateList)
        {
            Id = id;
            Name = name;
            TemplateList = templateList;
        }
        [JsonProperty("Id")]
        protected string Id;
        [JsonProperty("Name")]
        protected string Name;
        [JsonProperty("List")]
        protected List<string> TemplateList;
        string ITemplateCategory.Id => Id;

        string ITemplateCategory.Name => Name;

        IEnumerable<string> ITemplateCategory.TemplateList =>TemplateList;
    }
}
