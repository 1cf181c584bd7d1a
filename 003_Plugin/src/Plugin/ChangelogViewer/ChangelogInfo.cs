/*
 * Holds the changelog metadata that ChangelogViewerService fetches as JSON from its configured
 * info URL. Each readonly field is bound to a lowercase JSON key. The service reads Update as a
 * date, Title for the window heading and MdUrl as a fallback content address.
 */
using Newtonsoft.Json;

namespace Plugin.ChangelogViewer
{
    public class ChangelogInfo
    {
        [JsonProperty("id")]
        public readonly string Id;
        [JsonProperty("title")]
        public readonly string Title;
        [JsonProperty("update")]
        public readonly string Update;
        [JsonProperty("begin")]
        public readonly string Begin;
        [JsonProperty("end")]
        public readonly string End;
        [JsonProperty("isonline")]
        public readonly int Isonline;
        [JsonProperty("mdurl")]
        public readonly string MdUrl;

        public ChangelogInfo(string id, string title, string update, string begin, string end, int isonline,string mdurl)
        {
            Id = id;
            Title = title;
            Update = update;
            Begin = begin;
            End = end;
            Isonline = isonline;
            MdUrl = mdurl;
        }
    }
}
