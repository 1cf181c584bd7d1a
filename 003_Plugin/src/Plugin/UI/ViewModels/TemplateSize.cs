/*
 * Immutable width/height pair; Create copies any ITemplateSize into this type and maps null to
 * null.
 */
using Plugin.Abstract.Setting;
using System.Reflection;

namespace Plugin.UI.ViewModels
{
    public class TemplateSize : ITemplateSize
    {
        public static TemplateSize Create(ITemplateSize size)
        {
            if (size != null)
            {
                // Width and height are copied as plain ints, so the result is independent of the
                // source object.
                return new TemplateSize(size.Width, size.Height);
            }
            return null;
        }
        public TemplateSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
        [Obfuscation(Exclude = true)]
        public int Width { get; }
        [Obfuscation(Exclude = true)]
        public int Height { get; }
    }
}
