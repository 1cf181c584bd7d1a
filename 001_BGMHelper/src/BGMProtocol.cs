using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BGMHelper
{
    /// <summary>
    /// MusicProvider reuses one instance per player kind and calls SetProcess and SetMusicTitle
    /// every poll before GetLyricNow.
    /// </summary>
    public abstract class BGMProtocol
    {
        protected Tools tools = Tools.Instance();
        public readonly string QueryUrl = String.IsNullOrEmpty(Environment.GetEnvironmentVariable("BGM_QUERY_URL")) ? "http://query.example/bgm/bgmquery.php" : Environment.GetEnvironmentVariable("BGM_QUERY_URL");

        // 读取位置按 AOBScan 缓存: SetProcess 丢掉 newscan 时重新询问服务
        private AOBScan addressScan;
        private Address address;
        // 歌词按歌名和歌曲 id 缓存, 每首歌只询问一次
        private string lyricKey;
        private Lyric lyric;
        private static readonly Regex LrcTime = new Regex(@"\[(\d+):(\d{1,2})(?:\.(\d{1,3}))?\]");

        public BGMProtocol()
        {
            // Makes legacy code pages available through Encoding.GetEncoding on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public abstract bool SetProcess(int processID);

        public abstract bool SetMusicTitle(string title);

        public abstract string GetLyricNow(ref string transLyric, ref double max, ref double now, ref string downloadLink);

        public abstract int ProcessId { get; }

        /// <summary>
        /// Where a player version keeps its play position and song length: offsets from the base
        /// of Module, each at a double in seconds (Length 0: not given). Download is set instead
        /// when that version can't be read.
        /// </summary>
        protected class Address
        {
            public string Module;
            public int Position;
            public int Length;
            public string Download;
        }

        /// <summary>
        /// One song's lyric lines by time in ms, and its translation's lines by the same times.
        /// </summary>
        public class Lyric
        {
            public readonly SortedList<int, string> Lines;
            public readonly SortedList<int, string> Trans;

            public Lyric(string lyric, string trans)
            {
                Lines = SplitLrc(lyric);
                Trans = SplitLrc(trans);
            }

            /// <summary>
            /// The last line whose time is at or before now (ms), "" before the first one; trans
            /// gets the translation with that line's time, or "".
            /// </summary>
            public string LineAt(double now, ref string trans)
            {
                int time = -1;
                string line = "";
                foreach (var item in Lines)
                {
                    if (item.Key > now)
                    {
                        break;
                    }
                    time = item.Key;
                    line = item.Value;
                }
                trans = Trans.TryGetValue(time, out string transLine) ? transLine : "";
                return line;
            }
        }

        /// <summary>
        /// Splits LRC text into its lines by time in ms. The time tags [mm:ss], [mm:ss.xx] and
        /// [mm:ss.xxx] stand at a line's start, several for a repeated line; lines without one,
        /// such as [ti:...], are left out.
        /// </summary>
        public static SortedList<int, string> SplitLrc(string lrc)
        {
            var lines = new SortedList<int, string>();
            foreach (string row in (lrc ?? "").Split('\n'))
            {
                int end = 0;
                var times = new List<int>();
                for (Match m = LrcTime.Match(row); m.Success && m.Index == end; m = m.NextMatch())
                {
                    times.Add(int.Parse(m.Groups[1].Value) * 60000 + int.Parse(m.Groups[2].Value) * 1000 + int.Parse(m.Groups[3].Value.PadRight(3, '0')));
                    end = m.Index + m.Length;
                }
                foreach (int time in times)
                {
                    lines[time] = row.Substring(end).Trim();
                }
            }
            return lines;
        }

        /// <summary>
        /// Asks the lyric service (README, its two requests): its answer's JSON object, or null for an
        /// empty body, one that is not JSON, or not an object. Empty values stay out of the query.
        /// </summary>
        protected JsonElement? Query(string action, string player, params string[] pairs)
        {
            var url = new StringBuilder($"{QueryUrl}?action={action}&player={player}");
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (!String.IsNullOrEmpty(pairs[i + 1]))
                {
                    url.Append($"&{pairs[i]}={Uri.EscapeDataString(pairs[i + 1])}");
                }
            }
            try
            {
                using var answer = JsonDocument.Parse(HttpGetConnectToServer(url.ToString()));
                return answer.RootElement.ValueKind == JsonValueKind.Object ? answer.RootElement.Clone() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A string or number member of an answer as text; "" when it is absent.
        /// </summary>
        protected static string Text(JsonElement? answer, string name)
        {
            if (answer == null || !answer.Value.TryGetProperty(name, out JsonElement value))
            {
                return "";
            }
            return value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : "";
        }

        /// <summary>
        /// The file version a.b.c.d of the player's main module.
        /// </summary>
        protected static string GetFileVersion(int processID)
        {
            var info = FileVersionInfo.GetVersionInfo(Process.GetProcessById(processID).MainModule.FileName);
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
        }

        /// <summary>
        /// Where to read in the running version of the player, asked once per scan. Null when that
        /// version can't be read (downloadLink then gets the link of a supported one), or while
        /// the service answers with an error, so that the next poll asks again.
        /// </summary>
        protected Address GetAddress(string player, int processID, AOBScan newscan, ref string downloadLink)
        {
            if (addressScan != newscan)
            {
                var answer = Query("address", player, "version", GetFileVersion(processID));
                string code = Text(answer, "code");
                if (code != "0" && code != "1")
                {
                    return null;
                }
                int.TryParse(Text(answer, "position"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int position);
                int.TryParse(Text(answer, "length"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int length);
                address = new Address { Module = Text(answer, "module"), Position = position, Length = length, Download = code == "1" ? Text(answer, "download") : null };
                addressScan = newscan;
            }
            if (address.Download != null)
            {
                downloadLink = address.Download;
                return null;
            }
            return address;
        }

        /// <summary>
        /// The lyric of a song, asked once per title and id; an error answer gives an empty lyric.
        /// </summary>
        protected Lyric GetLyric(string player, string title, string id)
        {
            string key = title + "#" + id;
            if (lyricKey != key)
            {
                var answer = Query("lyric", player, "title", title, "id", id);
                bool ok = Text(answer, "code") == "0";
                lyric = new Lyric(ok ? Text(answer, "lyric") : "", ok ? Text(answer, "trans") : "");
                lyricKey = key;
            }
            return lyric;
        }

        //http请求
        public static string HttpGetConnectToServer(string serverUrl, string cookie = "", int timeout = 15000)
        {
            try
            {
                HttpWebRequest webRequest = WebRequest.Create(serverUrl) as HttpWebRequest;
                webRequest.ContentType = "application/json";
                webRequest.Method = "GET";
                webRequest.Timeout = timeout;
                if (!String.IsNullOrEmpty(cookie))
                {
                    webRequest.Headers.Add("cookie", cookie);
                }
                // Caching is disabled so every poll reaches the server.
                webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                webRequest.ServicePoint.Expect100Continue = false;
                using HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse;

                using StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);//防止中文乱码
                return sr.ReadToEnd();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

    }

    /// <summary>
    /// A reader whose lyric comes from the lyric service, in the shape of XimalayaPlayer:
    /// SetProcess drops the cached scan on a new pid (and with it where to read), SetMusicTitle
    /// keeps the title. By default the service also says where the running version keeps its
    /// position and length.
    /// </summary>
    public abstract class LyricPlayer : BGMProtocol
    {
        private string lastTitle = "";
        protected string musicTitle = "";
        protected int processID;
        protected AOBScan newscan;
        // The player's key at the lyric service
        protected readonly string player;

        protected LyricPlayer(string player)
        {
            this.player = player;
        }

        public override bool SetProcess(int processID)
        {
            if (this.processID != processID)
            {
                this.processID = processID;
                newscan = null;
            }
            return true;
        }

        public override bool SetMusicTitle(string title)
        {
            if (title != lastTitle)
            {
                lastTitle = title;
                musicTitle = title;
            }
            return true;
        }

        /// <summary>
        /// The lyric line at the play position, with now and max in ms; "" on failure.
        /// </summary>
        public override string GetLyricNow(ref string trans, ref double max, ref double now, ref string downloadLink)
        {
            try
            {
                newscan ??= new AOBScan((uint)processID);
                var where = GetAddress(player, processID, newscan, ref downloadLink);
                if (where == null)
                {
                    return "";
                }
                now = newscan.GetDouble(where.Module, where.Position) * 1000;
                max = where.Length == 0 ? 0 : newscan.GetDouble(where.Module, where.Length) * 1000;
                return GetLyric(player, musicTitle, null).LineAt(now, ref trans);
            }
            catch (Exception e)
            {
                tools.Debug($"{player} GetLyricNow Exception:{e.Message}");
                return "";
            }
        }

        public override int ProcessId => processID;
    }
}
