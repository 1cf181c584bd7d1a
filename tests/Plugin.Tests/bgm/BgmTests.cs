/*
 * Tests the bgm service. BgmHelper.ReadRecord splits a music record into title, lyric,
 * translation, next and progress. AppConfig saves and restores its four modes through its data
 * file, and BgmShowService builds display text from those modes. MusicCore publishes what an
 * IBgmHelper gives together with the player's process name. CloudMusic picks the lyric line for a
 * play position from a local HTTP lyric server. Each host comes from Host, which gives it a new
 * data folder and port 0.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calabash.App.Common;
using Calabash.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using bgm.Abstract;
using bgm.Common;
using bgm.Service;

namespace Plugin.Tests.Bgm
{
    public class BgmTests
    {
        [Fact]
        public void MusicRecordBecomesTheRefs()
        {
            // Read starts every field empty, passes a player name and the current title "Song",
            // and returns the fields in the order title, lyric, trans, next, progress.
            string[] Read(string record)
            {
                string title = "", lyric = "", trans = "", next = "", progress = "";
                BgmHelper.ReadRecord(record, "酷狗音乐", "Song", ref title, ref lyric, ref trans, ref next, ref progress);
                return new[] { title, lyric, trans, next, progress };
            }
            // In a "#"-separated record, the lone space in the third field gives an empty
            // translation, and the fourth field lands in next, not progress.
            Assert.Equal(new[] { "Song", "line one", "", "(01:01/04:06)", "" }, Read("Song#line one# #(01:01/04:06)"));
            // A bare URL gives no lyric; progress becomes the player name, then "=", then the URL,
            // and the title is kept.
            Assert.Equal(new[] { "Song", "", "", "", "酷狗音乐=https://x.test/setup.exe" }, Read("https://x.test/setup.exe"));
            // No record, or the record of the song before.
            Assert.Equal(new[] { "Song", "", "", "", "" }, Read(""));
            Assert.Equal(new[] { "Song", "", "", "", "" }, Read("Old#old line# #(00:01/00:02)"));
        }

        /// <summary>
        /// The app's container, with its data in a folder of its own.
        /// </summary>
        private static IHost Host() => Program.BuildHost(new[] { "--app:data_folder=" + Directory.CreateTempSubdirectory().FullName, "--app:http_port=0" });

        [Fact]
        public void AppConfigPersistsAndRestores()
        {
            // The new temporary data folder means the config file starts absent, so only this
            // test's saves are read back.
            using var host = Host();
            var config = host.Services.GetRequiredService<IAppConfig>();
            config.TranslationMode = 2;
            config.ProgressMode = 1;
            config.PlatformMode = 3;
            config.TipMode = 1;
            config.IsConfigured = true;
            // A new instance reads the file that the first one saved.
            Func<AppConfig> load = () => ActivatorUtilities.CreateInstance<AppConfig>(host.Services);
            // A fresh instance may not see the save at once, so the test polls (up to 50 tries,
            // 100 ms apart) until the file shows PlatformMode 3.
            Assert.True(Eventually(() => load().PlatformMode == 3));
            var loaded = load();
            Assert.Equal(new[] { 2, 1, 3, 1 }, new[] { loaded.TranslationMode, loaded.ProgressMode, loaded.PlatformMode, loaded.TipMode });
            Assert.True(loaded.IsReady && loaded.IsConfigured);

            // RestoreConfig is expected to set the four modes back to 0, while IsConfigured stays
            // true.
            loaded.RestoreConfig();
            Assert.True(Eventually(() => load().PlatformMode == 0));
            var restored = load();
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { restored.TranslationMode, restored.ProgressMode, restored.PlatformMode, restored.TipMode });
            Assert.True(restored.IsConfigured);
        }

        [Fact]
        public void ShowServiceTextFollowsTheModes()
        {
            using var host = Host();
            var config = host.Services.GetRequiredService<IAppConfig>();
            var show = (BgmShowService)host.Services.GetRequiredService<IBgmShowService>();
            // The arguments are player, title, lyric, translation and progress; none carries the
            // two placeholder texts shown when no player is open.
            var song = new MusicInfoChagedArgs("QQ音乐", "Song", "line", "译", "(01:01/04:06)");
            var none = new MusicInfoChagedArgs("", "请打开支持的播放器, 这里将显示歌名", "请打开支持的播放器, 这里将显示歌词", "", "");
            // With every mode at 0 only title and lyric show, one per line.
            Assert.Equal("Song\nline", show.GetText(song));
            Assert.Equal("请打开支持的播放器, 这里将显示歌名\n请打开支持的播放器, 这里将显示歌词", show.GetText(none));
            config.ProgressMode = 1;
            config.TranslationMode = 1;
            // Mode 1 appends progress to the title and the translation to the lyric, each after a
            // space. TranslationMode 2 puts the translation on a third line instead.
            Assert.Equal("Song (01:01/04:06)\nline 译", show.GetText(song));
            config.TranslationMode = 2;
            config.TipMode = 1;
            Assert.Equal("Song (01:01/04:06)\nline\n译", show.GetText(song));
            // With TipMode 1 the placeholder texts are blanked, leaving only the newline between
            // them.
            Assert.Equal("\n", show.GetText(none));
        }

        [Fact]
        public void CheckCurrentMusicPublishesWhatTheHelperGives()
        {
            using var host = Host();
            var bus = host.Services.GetRequiredService<IMessageBus>();
            var published = new BlockingCollection<string[]>();
            // Every CurrentMusicInfo on the bus is collected as its five strings, so each check
            // can take the next one in order.
            bus.Subscre<CurrentMusicInfo>(info => published.Add(new[] { info.PlayerType, info.Title, info.Lyric, info.Trans, info.Progress }), 0);
            var helper = new Helper();
            var core = new MusicCore(host.Services.GetRequiredService<ILoggerProvider>(), helper, bus, null, null);
            core.CheckCurrentMusic();
            // Before any player-named process exists, the published player type is empty.
            Assert.Equal(new[] { "", "", "", "", "" }, published.Take());

            // A process named as a player: foobar2000.
            string player = Path.Combine(Directory.CreateTempSubdirectory().FullName, "foobar2000");
            // A copy of the system sleep binary, made executable, gives a running process under
            // that name with no real player. The argument 60 keeps it alive until finally kills
            // it. This needs a Unix system with /bin/sleep.
            File.Copy("/bin/sleep", player);
            File.SetUnixFileMode(player, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using var process = Process.Start(player, "60");
            try
            {
                helper.Music = new[] { "Song", "line", "译", "(00:01/00:02)", "" };
                core.CheckCurrentMusic();
                Assert.Equal(new[] { "foobar2000", "Song", "line", "译", "(00:01/00:02)" }, published.Take());

                // The helper's two not-supported messages are published as an empty title and
                // lyric, while the player type stays set.
                helper.Music = new[] { "该播放器暂时不支持歌名显示，只支持桌面歌词", "该播放器暂时不支持歌词显示，只支持桌面歌词", "", "", "" };
                core.CheckCurrentMusic();
                Assert.Equal(new[] { "foobar2000", "", "", "", "" }, published.Take());

                // The polling loop: an empty title gives the placeholders.
                helper.Music = new[] { "", "", "", "", "" };
                // TrySetResult ignores the events the polling loop raises after the first, where
                // SetResult would throw.
                var changed = new TaskCompletionSource<MusicInfoChagedArgs>();
                core.MusicInfoChanged += (s, e) => changed.TrySetResult(e);
                core.Start();
                Assert.True(changed.Task.Wait(5000));
                Assert.Equal("请打开支持的播放器, 这里将显示歌名", changed.Task.Result.Title);
                Assert.Equal("请打开支持的播放器, 这里将显示歌词", changed.Task.Result.Lyric);
            }
            finally
            {
                process.Kill();
            }
        }

        [Fact]
        public void CloudMusicLyricAtPosition()
        {
            // Binding to port 0 and stopping finds a free port for HttpListener, which needs a
            // concrete port in its prefix.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var requests = new ConcurrentQueue<string>();
            // Lyric lines carry [mm:ss.xx] times, and both two- and three-digit fractions appear.
            // The translation has entries for the first two lines.
            string answer = "{\"code\":0,\"lyric\":\"[00:01.00]line one\\n[01:01.200]line two\\n[02:00]line three\",\"trans\":\"[00:01.00]译一\\n[01:01.20]译二\"}";
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // The loop records each query string and answers with the current value of answer; the
            // lambda captures the variable, so changing answer later changes the replies.
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    requests.Enqueue(context.Request.Url.Query);
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            // BGM_QUERY_URL points CloudMusic at this server; it is set for the whole process.
            Environment.SetEnvironmentVariable("BGM_QUERY_URL", $"http://127.0.0.1:{port}/");

            var cloud = new CloudMusic();
            string trans = "";
            double max = 0, now = 0;
            string song = "{\"id\":7,\"name\":\"Song A\",\"duration\":245600}";
            // 61.4 s lies between [01:01.200] (61.2 s) and [02:00] (120 s), so the lyric is line
            // two and the translation is the one at 61.2 s. max takes the duration 245600, and now
            // becomes 61.4 × 1000 = 61400.
            Assert.Equal("line two", cloud.GetLyricNow(61.4, song, ref trans, ref max, ref now));
            Assert.Equal(("译二", 245600d, 61400d), (trans, max, now));
            // At 130 s the line is the one at [02:00]. The single recorded query shows the second
            // call for song id 7 makes no new request. The query carries action, player, the
            // URL-escaped title and the id.
            Assert.Equal("line three", cloud.GetLyricNow(130, song, ref trans, ref max, ref now));
            Assert.Equal(new[] { "?action=lyric&player=cloudmusic&title=Song%20A&id=7" }, requests.ToArray());

            // An error answer gives no lyric.
            answer = "{\"code\":2,\"msg\":\"no lyric\"}";
            // The new song id 8 makes a new request, and a reply with a non-zero code gives an
            // empty lyric.
            Assert.Equal("", cloud.GetLyricNow(61.4, "{\"id\":8,\"name\":\"Song B\",\"duration\":1000}", ref trans, ref max, ref now));
        }

        /// <summary>
        /// Polls up to 50 times, 100 ms apart (about 5 s), then returns one last check.
        /// </summary>
        private static bool Eventually(Func<bool> done)
        {
            for (int i = 0; i < 50 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            return done();
        }

        /// <summary>
        /// Helper 001's answer, as the test sets it.
        /// </summary>
        private class Helper : IBgmHelper
        {
            /// <summary>
            /// The test swaps the whole array; GetMusic reads the field once, so one call never
            /// mixes two arrays.
            /// </summary>
            public string[] Music = { "", "", "", "", "" };

            public void GetMusic(ref string title, ref string lyric, ref string trans, ref string nextLyric, ref string progress)
            {
                var music = Music;
                (title, lyric, trans, nextLyric, progress) = (music[0], music[1], music[2], music[3], music[4]);
            }

            public void Dispose() { }
        }
    }
}
