/*
 * Tests the BGM helper: how it starts and exits under a parent process, and how the QQ Music and
 * Cloud Music readers ask the lyric service (played by LyricServer) for an address and a lyric. It
 * also covers lyric timing, time formatting, reading the last Cloud Music track from its SQLite
 * history, and the byte-pattern scanner.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace BGMHelper.Tests
{
    public class BGMHelperTests
    {
        [Fact]
        public void StartsAndEndsAfterItsParent()
        {
            // The helper runs in a fresh temporary folder, so the single log file it writes there
            // can be found.
            string dir = Directory.CreateTempSubdirectory().FullName;
            HelperRun.EndsAfterParent(typeof(Tools).Assembly.Location, dir);
            string log = File.ReadAllText(Directory.GetFiles(dir, "log_*.txt").Single());
            Assert.Contains("Start With Parent ProcessId:", log);
            // The second text is the helper's message that its parent process is no longer
            // detected.
            Assert.Contains("未检测到父进程", log);
        }

        [Fact]
        public void ReaderAsksTheServiceWhereToReadAndForTheLyric()
        {
            using var server = new LyricServer();
            server.Bodies["lyric"] = "{\"code\":0,\"lyric\":\"[00:00.00]one\\n[00:05.20]two\",\"trans\":\"[00:00]一\"}";
            var qq = new QQMusic();
            qq.SetProcess(Environment.ProcessId);
            qq.SetMusicTitle("歌 & 名");
            string trans = "", link = "";
            // Starting max and now at -1 shows later that the reader wrote 0 to them.
            double max = -1, now = -1;
            // An error answer (empty, not JSON, code 2) reads nothing and is asked again next poll.
            foreach (string body in new[] { "", "not json", "{\"code\":2,\"msg\":\"bad\"}" })
            {
                server.Bodies["address"] = body;
                Assert.Equal("", qq.GetLyricNow(ref trans, ref max, ref now, ref link));
                Assert.Equal("address", server.Last["action"]);
                Assert.Equal("qqmusic", server.Last["player"]);
                Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", server.Last["version"]);
            }
            // This process has no module player.dll, so the position reads as 0 here.
            server.Bodies["address"] = "{\"code\":0,\"module\":\"player.dll\",\"position\":\"7F79A0\",\"length\":\"\"}";
            // With position 0 the reader takes the line at 0 ms, [00:00.00]one, and the
            // translation with the same time, [00:00]一.
            Assert.Equal("one", qq.GetLyricNow(ref trans, ref max, ref now, ref link));
            Assert.Equal(("一", 0.0, 0.0, ""), (trans, max, now, link));
            // The title arrives whole after query-string decoding, so the reader's query keeps its
            // space and ampersand intact.
            Assert.Equal(("lyric", "qqmusic", "歌 & 名"), (server.Last["action"], server.Last["player"], server.Last["title"]));
            // A lyric error gives no line.
            server.Bodies["lyric"] = "{\"code\":3}";
            // After the title changes, the reader asks for the lyric again; code 3 gives no line
            // and clears the translation.
            qq.SetMusicTitle("other");
            Assert.Equal("", qq.GetLyricNow(ref trans, ref max, ref now, ref link));
            Assert.Equal("", trans);
        }

        [Fact]
        public void UnreadableVersionGivesTheDownloadLinkAlone()
        {
            using var server = new LyricServer();
            // Code 1 here carries only a download link, which the reader hands back through link
            // while returning no line.
            server.Bodies["address"] = "{\"code\":1,\"download\":\"https://dl.example/setup.exe\"}";
            var cloud = new CloudMusic();
            cloud.SetProcess(Environment.ProcessId);
            string trans = "", link = "";
            double max = 0, now = 0;
            Assert.Equal("", cloud.GetLyricNow(ref trans, ref max, ref now, ref link));
            Assert.Equal("https://dl.example/setup.exe", link);
            Assert.Equal(("address", "cloudmusic"), (server.Last["action"], server.Last["player"]));
        }

        [Fact]
        public void LyricLineAndTranslationForATime()
        {
            // Times parse to milliseconds: [00:01.00] is 1000, [00:05.2] is 5200, [01:00.500] is
            // 60500 and [00:03] is 3000. The [ti:song] tag gives no line, and lines are found by
            // time, not by file order.
            var lyric = new BGMProtocol.Lyric("[ti:song]\n[00:01.00]one\r\n[00:05.2][01:00.500]two\n[00:03]three", "[00:05.200]二\n[00:01]一");
            string trans = "x";
            // At 999 ms no line has started, so both are empty and the old "x" is cleared.
            Assert.Equal(("", ""), (lyric.LineAt(999, ref trans), trans));
            Assert.Equal(("one", "一"), (lyric.LineAt(1000, ref trans), trans));
            // At 5199 ms the latest line is three, at 3000; no translation has that time, so trans
            // is empty.
            Assert.Equal(("three", ""), (lyric.LineAt(5199, ref trans), trans));
            Assert.Equal(("two", "二"), (lyric.LineAt(5200, ref trans), trans));
            // At 61000 ms, the second time of two (60500) applies, and its translation only
            // matches 5200.
            Assert.Equal(("two", ""), (lyric.LineAt(61000, ref trans), trans));
        }

        [Fact]
        public void GetFormatTimeTakesMilliseconds()
        {
            // The total comes first and the position second, both in milliseconds: 61500 shows as
            // 01:01 and 245000 as 04:05. A zero total or a negative position gives an empty
            // string.
            Assert.Equal("(01:01/04:05)", Tools.Instance().GetFormatTime(245000, 61500));
            Assert.Equal("", Tools.Instance().GetFormatTime(0, 1000));
            Assert.Equal("", Tools.Instance().GetFormatTime(1000, -1));
        }

        [Fact]
        public void GetLatestCloudSongReadsTheLastPlayedTrack()
        {
            // On Linux LocalApplicationData is XDG_DATA_HOME, and the name with backslashes is one file.
            string home = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            using (var conn = new SQLiteConnection($"data source={Path.Combine(home, "Netease\\CloudMusic\\Library\\webdb.dat")}"))
            {
                conn.Open();
                new SQLiteCommand("create table historyTracks (playtime integer, id text, jsonStr text)", conn).ExecuteNonQuery();
                // The expected track, id 22, is the row with the larger playtime.
                foreach (var (time, id) in new[] { (2, "22"), (1, "11") })
                {
                    var insert = new SQLiteCommand("insert into historyTracks values (@time, @id, @json)", conn);
                    insert.Parameters.AddWithValue("@time", time);
                    insert.Parameters.AddWithValue("@id", id);
                    insert.Parameters.AddWithValue("@json", $"{{\"id\":{id}}}");
                    insert.ExecuteNonQuery();
                }
            }
            Assert.Equal("{\"id\":22}", Tools.Instance().GetLatestCloudSong());
        }

        private class Scanner : AOBScan
        {
            public Scanner() : base(0)
            {
            }

            public long Find(string data, string pattern) => Scan(Encoding.ASCII.GetBytes(data), Encoding.ASCII.GetBytes(pattern)).ToInt64();

            public static (int size, long regionSize) Layout() =>
                (Marshal.SizeOf<MEMORY_BASIC_INFORMATION>(), Marshal.OffsetOf<MEMORY_BASIC_INFORMATION>("RegionSize").ToInt64());
        }

        [Fact]
        public void RegionRecordHasTheNativeLayoutOfItsBitness()
        {
            // MEMORY_BASIC_INFORMATION: 48 bytes with RegionSize at 24 in a 64-bit build, 28 and 12 in a 32-bit one.
            Assert.Equal(IntPtr.Size == 8 ? (48, 24L) : (28, 12L), Scanner.Layout());
        }

        [Fact]
        public void ScanFindsThePatternsOffset()
        {
            var scanner = new Scanner();
            // The pattern abcab fails at the x after a partial match at 2 and is found at 7; the
            // second text has no full match, and Scan gives 0.
            Assert.Equal(7, scanner.Find("xxabcaxabcab", "abcab"));
            Assert.Equal(0, scanner.Find("xxabcaxabcax", "abcab"));
        }
    }
}
