/*
 * Read-only category with an id, name and a list of template ids. Create copies any
 * ITemplateCategory, or returns null for null.
 */
using Plugin.Abstract.Setting;
using System.Collections.Generic;
using System.Reflection;

namespace Plugin.UI.ViewModels
{
    public class TemplateCategory : ITemplateCategory
    {
        public TemplateCategory(string id, string name, IEnumerable<string> templateList)
        {
            this.Id = id;
            this.Name = name;
            this.TemplateList = templateList;
        }
        [Obfuscation(Exclude = true)]
        public string Id { get; }
        [Obfuscation(Exclude = true)]
        public string Name { get; }
        [Obfuscation(Exclude = true)]
        public IEnumerable<string> TemplateList { get; }
        public static TemplateCategory Create(ITemplateCategory origin)
        {
            if (origin != null)
            {
                // TemplateList is stored as the same enumerable reference without being
                // enumerated, so the copy shares it with the origin.
                return new TemplateCategory(origin.Id, origin.Name, origin.TemplateList);
            }
            return null;
        }
    }
}
