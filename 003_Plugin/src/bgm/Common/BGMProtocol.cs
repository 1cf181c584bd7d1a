using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace bgm.Common 
{
    public abstract class BGMProtocol
    {
        public readonly string QueryUrl = "http://downloads.example/bgm/bgmquery.php";

        public abstract bool SetProcess(int processID);
        public abstract bool SetMusicTitle(string title);
        public abstract string GetLyricNow(ref String transLyric, ref double max,ref double now);

        public abstract event EventHandler<DefaultVersionArgs> DefaultVersionHanlder;

        public abstract int ProcessId { get; }

        /// <summary>
        /// The lyric service: BGM_QUERY_URL when set, else QueryUrl. Returns the answer's JSON
        /// object, or null when the body is empty or not JSON.
        /// </summary>
        protected JObject Query(params string[] nameValues)
        {
            string url = Environment.GetEnvironmentVariable("BGM_QUERY_URL");
            if (string.IsNullOrEmpty(url))
            {
                url = QueryUrl;
            }
            var query = new StringBuilder();
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                query.Append(i == 0 ? "?" : "&").Append(nameValues[i]).Append('=').Append(Uri.EscapeDataString(nameValues[i + 1] ?? ""));
            }
            try
            {
                return JObject.Parse(HttpGetConnectToServer(url + query));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static readonly Regex lrcTime = new Regex(@"\[(\d+):(\d+(?:\.\d+)?)\]");

        /// <summary>
        /// LRC text to (time in ms, line) pairs, ordered by time. A line may carry several times.
        /// </summary>
        protected static List<KeyValuePair<double, string>> ParseLrc(string lrc)
        {
            var lines = new List<KeyValuePair<double, string>>();
            foreach (string line in (lrc ?? "").Split('\n'))
            {
                var times = lrcTime.Matches(line);
                if (times.Count == 0)
                {
                    continue;
                }
                string text = line.Substring(times[times.Count - 1].Index + times[times.Count - 1].Length).Trim();
                foreach (Match time in times)
                {
                    double ms = (int.Parse(time.Groups[1].Value) * 60 + double.Parse(time.Groups[2].Value, CultureInfo.InvariantCulture)) * 1000;
                    lines.Add(new KeyValuePair<double, string>(ms, text));
                }
            }
            return lines.OrderBy(x => x.Key).ToList();
        }

        /// <summary>
        /// The last line whose time is not after now (ms), or "".
        /// </summary>
        protected static string GetLineAt(List<KeyValuePair<double, string>> lines, double now)
        {
            string text = "";
            foreach (var line in lines)
            {
                if (line.Key > now)
                {
                    break;
                }
                text = line.Value;
            }
            return text;
        }

        private string lyricKey;
        private List<KeyValuePair<double, string>> lyricLines = new List<KeyValuePair<double, string>>();
        private List<KeyValuePair<double, string>> transLines = new List<KeyValuePair<double, string>>();

        /// <summary>
        /// The lyric line and its translation at now (ms). The lyric is asked for once per song,
        /// again only when the service could not be reached.
        /// </summary>
        protected string GetLyricLine(string player, string title, string id, double now, ref string transLyric)
        {
            string key = player + "#" + title + "#" + id;
            if (key != lyricKey)
            {
                JObject answer = string.IsNullOrEmpty(id) ? Query("action", "lyric", "player", player, "title", title)
                    : Query("action", "lyric", "player", player, "title", title, "id", id);
                if (answer == null)
                {
                    return "";
                }
                // An error answer means the song has no lyric: it is not asked again.
                bool ok = (int?)answer["code"] == 0;
                lyricKey = key;
                lyricLines = ParseLrc(ok ? (string)answer["lyric"] : "");
                transLines = ParseLrc(ok ? (string)answer["trans"] : "");
            }
            transLyric = GetLineAt(transLines, now);
            return GetLineAt(lyricLines, now);
        }

        /// <summary>
        /// Where the running player's version keeps its position and length, as the lyric
        /// service says: (module, position offset, length offset). A version that can't be read
        /// gives null and sets downloadLink.
        /// </summary>
        private string[] GetAddress(string player, int processId, ref string downloadLink)
        {
            string version;
            try
            {
                var info = Process.GetProcessById(processId).MainModule.FileVersionInfo;
                version = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
            }
            catch (Exception)
            {
                return null;
            }
            JObject answer = Query("action", "address", "player", player, "version", version);
            if (answer == null)
            {
                return null;
            }
            if ((int?)answer["code"] == 1)
            {
                downloadLink = (string)answer["download"];
                return null;
            }
            if ((int?)answer["code"] != 0)
            {
                return null;
            }
            return new[] { (string)answer["module"], (string)answer["position"], (string)answer["length"] };
        }

        private int addressProcess;
        private string[] address;
        private string addressLink = "";
        private AOBScan scan;

        /// <summary>
        /// The steps of a player that is read from its own memory: where to read (asked once per
        /// process), the position and length in ms, then the lyric line by title. A version that
        /// can't be read raises the handler with the download link. module and position, when
        /// given, replace the service's.
        /// </summary>
        protected string ReadLyricNow(string player, string musicType, int processId, string title, ref string transLyric, ref double max, ref double now,
            EventHandler<DefaultVersionArgs> defaultVersionHanlder, string module = null, string position = null)
        {
            if (processId != addressProcess)
            {
                addressProcess = processId;
                address = null;
                addressLink = "";
                scan = new AOBScan((uint)processId);
            }
            if (address == null && addressLink == "")
            {
                address = GetAddress(player, processId, ref addressLink);
            }
            if (!string.IsNullOrEmpty(addressLink))
            {
                defaultVersionHanlder?.Invoke(this, new DefaultVersionArgs(musicType, addressLink));
                return "";
            }
            IntPtr moduleBase = address == null ? IntPtr.Zero : GetModuleBase(processId, module ?? address[0]);
            if (moduleBase == IntPtr.Zero)
            {
                return "";
            }
            now = scan.GetDouble(moduleBase + Convert.ToInt32(position ?? address[1], 16)) * 1000;
            if (!string.IsNullOrEmpty(address[2]))
            {
                max = scan.GetDouble(moduleBase + Convert.ToInt32(address[2], 16)) * 1000;
            }
            return GetLyricLine(player, title, "", now, ref transLyric);
        }

        /// <summary>
        /// The base address of a module of the process, or IntPtr.Zero when it can't be listed
        /// (e.g. a 32-bit player seen from a 64-bit process).
        /// </summary>
        protected static IntPtr GetModuleBase(int processId, string moduleName)
        {
            try
            {
                foreach (ProcessModule module in Process.GetProcessById(processId).Modules)
                {
                    if (string.Equals(module.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase))
                    {
                        return module.BaseAddress;
                    }
                }
            }
            catch (Exception)
            {
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns an empty string on any failure, including a timeout, so callers cannot tell an
        /// error from an empty response. The timeout is in milliseconds.
        /// </summary>
        public static string HttpGetConnectToServer(string serverUrl, string cookie = "", int timeout = 15000)
        {
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.Create(serverUrl) as HttpWebRequest;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "GET";
                httpWebRequest.Timeout = timeout;
                if (!String.IsNullOrEmpty(cookie))
                {
                    httpWebRequest.Headers.Add("cookie", cookie);
                }

                // Caching is turned off so that each poll gets fresh data from the server.
                httpWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // Expect100Continue is disabled, so requests are sent without waiting for a
                // 100-continue reply.
                httpWebRequest.ServicePoint.Expect100Continue = false;

                using HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                using StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
                return streamReader.ReadToEnd();
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }

    /// <summary>
    /// A reader whose position and length are read at the address the lyric service gives (or at
    /// the module and position it is handed), with the lyric of its title.
    /// </summary>
    public abstract class LyricPlayer : BGMProtocol
    {
        private int processID;
        private string musicTitle = "";
        private readonly string player;
        private readonly string musicType;
        private readonly string module;
        private readonly string position;

        protected LyricPlayer(string player, string musicType, string module = null, string position = null)
        {
            this.player = player;
            this.musicType = musicType;
            this.module = module;
            this.position = position;
        }

        public override event EventHandler<DefaultVersionArgs> DefaultVersionHanlder;

        public override bool SetProcess(int processID)
        {
            this.processID = processID;
            return true;
        }

        public override bool SetMusicTitle(string title)
        {
            musicTitle = title;
            return true;
        }

        public override string GetLyricNow(ref string transLyric, ref double max, ref double now)
        {
            return ReadLyricNow(player, musicType, processID, musicTitle, ref transLyric, ref max, ref now, DefaultVersionHanlder, module, position);
        }

        public override int ProcessId => processID;
    }

    /// <summary>
    /// Carries a player type and a download link. MusicCore ignores the event when either one is
    /// empty.
    /// </summary>
    public class DefaultVersionArgs
    {
        public DefaultVersionArgs(string musicType, string downloadLink)
        {
            MusicType = musicType;
            DownloadLink = downloadLink;
        }

        public string MusicType { get; }
        public string DownloadLink { get; }
    }
}
