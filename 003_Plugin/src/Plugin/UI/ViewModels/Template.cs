using Plugin.Abstract.Setting;
using System;
using System.Reflection;

namespace Plugin.UI.ViewModels
{
    /// <summary>
    /// Read-only description of a display template: identity, preview and source URL, default size,
    /// opacity and type. Create builds an instance from any ITemplate, copying each field and
    /// converting DefaultSize through TemplateSize.Create.
    /// </summary>
    public class Template : ITemplate
    {
        public Template(string id, string name, bool online, string preview,
                        string url, TemplateSize defaultSize, double opacity, string type)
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
        [Obfuscation(Exclude = true)]
        public string Id { get; }
        [Obfuscation(Exclude = true)]
        public string Name { get; }
        [Obfuscation(Exclude = true)]
        public bool Online { get; }
        [Obfuscation(Exclude = true)]
        public string Preview { get; }
        [Obfuscation(Exclude = true)]
        public string Url { get; }
        [Obfuscation(Exclude = true)]
        public TemplateSize DefaultSize { get; }
        /// <summary>
        /// Explicit implementation exposes the concrete TemplateSize where the interface expects
        /// ITemplateSize.
        /// </summary>
        [Obfuscation(Exclude = true)]
        ITemplateSize ITemplate.DefaultSize => DefaultSize;
        [Obfuscation(Exclude = true)]
        public double Opacity { get; }
        [Obfuscation(Exclude = true)]
        public string Type { get; }

        /// <summary>
        /// Returns null for null input; a null DefaultSize on the origin gives a null DefaultSize
        /// on the copy. String and size values are read once, so the result does not follow later
        /// changes to the origin's properties.
        /// </summary>
        public static Template Create(ITemplate origin)
        {
            if (origin != null)
            {
                return new Template(origin.Id, origin.Name, origin.Online, origin.Preview,
                                    origin.Url, TemplateSize.Create(origin.DefaultSize), origin.Opacity, origin.Type);
            }
            return null;
        }
    }
}
