/*
 * A width and height pair kept in JSON-mapped fields and read through explicit ITemplateSize
 * members. Create copies any ITemplateSize into a new Size and passes null through as null.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;

namespace Plugin.Services.Template
{
    public class Size : ITemplateSize
    {
        protected Size() { }
        public Size(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
        [JsonProperty("Width")]
        protected int width;
        [JsonProperty("Height")]
        protected int height;

        int ITemplateSize.Width => width;

        int ITemplateSize.Height => height;

        public static Size Create(ITemplateSize size)
        {
            if (size == null)
                return null;
            return new Size(size.Width, size.Height);
        }
    }
}
