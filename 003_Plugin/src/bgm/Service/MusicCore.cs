/*
 * Polls the music helper on a background loop and turns its results into MusicInfoChanged events
 * and message-bus notices. Start never stops: every 500 ms it asks bgmHelper.GetMusic for the
 * title, lyric, translation, next lyric and a progress string, and puts prompt texts in place of
 * missing or unsupported content. It then raises the event and passes a progress value of the form
 * type=link to PublishDefaultVersionInfo. The private GetMusic picks a BGMProtocol reader from the
 * player type, feeds it the window's process id and title, and builds a (mm:ss/mm:ss) string from
 * the times it reads. CheckCurrentMusic publishes one snapshot when asked. player and bgm are
 * created lazily and kept between calls, and musicTypeList limits the download notice to at most
 * once per player type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Common;
using bgm.Abstract;
using bgm.Common;

namespace bgm.Service
{
    [Calabash.Common.Inject(Calabash.Common.LifetimeType.Singleton)]
    public class MusicCore : IMusicCore
    {
        private readonly ILogger logger;
        private readonly IBgmHelper bgmHelper;
        private readonly IMessageBus messageBus;
        private readonly IPositionProvider positionProvider;
        private readonly ISongProvider songProvider;

        /// <summary>
        /// The reader in use. It is replaced only when the player type changes, so its cached
        /// addresses and lyric stay across polls.
        /// </summary>
        private BGMProtocol bgm;
        private PlayerFind player;
        /// <summary>
        /// Player types whose download notice has already been scheduled.
        /// </summary>
        private List<string> musicTypeList = new List<string>();

        public event EventHandler<MusicInfoChagedArgs> MusicInfoChanged;

        public MusicCore(ILoggerProvider loggerProvider, IBgmHelper bgmHelper, IMessageBus messageBus,
            IPositionProvider positionProvider, ISongProvider songProvider)
        {
            this.logger = loggerProvider.GetLogger("BGM.MusicCore");
            this.bgmHelper = bgmHelper;
            this.messageBus = messageBus;
            this.positionProvider = positionProvider;
            this.songProvider = songProvider;
        }


        public void Start()
        {
            logger.Debug("MusicCore Start");

            // Any exception is logged and the 500 ms wait still runs, so one failing poll does not
            // stop later ones.
            Task.Run(() =>
            {
                while (true)
                {

                    try
                    {
                        if (player == null)
                        {
                            player = PlayerFind.Instance;
                        }

                        string strMusicType = player.GetMusicType();
                        string titleString = "";
                        string lyricString = "";
                        string transString = "";
                        string nextLyricString = "";
                        string progress = "";
                        bgmHelper.GetMusic(ref titleString, ref lyricString, ref transString, ref nextLyricString, ref progress);

                        // An empty title means no supported player was found, so prompt texts are
                        // shown instead.
                        if (String.IsNullOrEmpty(titleString))
                        {
                            titleString = "请打开支持的播放器, 这里将显示歌名";
                            lyricString = "请打开支持的播放器, 这里将显示歌词";
                            transString = "";
                            nextLyricString = "";
                        }

                        // For this one player type, the title and lyric are replaced by texts
                        // saying only desktop lyrics are supported, even when the helper returned
                        // something.
                        if (strMusicType == "汽水音乐")
                        {
                            titleString = "该播放器暂时不支持歌名显示，只支持桌面歌词";
                            lyricString = "该播放器暂时不支持歌词显示，只支持桌面歌词";
                            transString = "";
                            nextLyricString = "";
                        }

                        MusicInfoChanged?.Invoke(this, new MusicInfoChagedArgs(strMusicType, titleString, lyricString, transString, nextLyricString));

                        if (!String.IsNullOrEmpty(progress))
                        {
                            // A value like A=B splits into two parts. An empty side, or a link
                            // that itself contains '=', gives another count, and nothing is
                            // published.
                            string[] progressArray = progress.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                            if (progressArray != null && progressArray.Length == 2)
                            {
                                string musicType = progressArray[0];
                                string link = progressArray[1];
                                PublishDefaultVersionInfo(musicType, link);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("MusicCore Start Exception：" + ex.Message);
                    }

                    Thread.Sleep(500);
                }
            });
        }

        private void GetMusic(ref string titleString, ref string lyricString, ref string transString, ref string progress)
        {
            if (player == null)
            {
                player = PlayerFind.Instance;
            }

            // A zero handle means no player window, so nothing is set and the ref outputs keep
            // their incoming values.
            IntPtr hander = player.FindHander();

            if (hander != IntPtr.Zero)
            {

                // The reader is bound to the process that owns the player window.
                GetWindowThreadProcessId(hander, out int pid);

                string strMusicType = player.GetMusicType();

                string _title = player.FindTitle(hander);
                switch (strMusicType)
                {
                    case "酷狗音乐":
                        if (!(bgm is KugouMusic))
                        {
                            bgm = new KugouMusic();
                            // A new reader is subscribed so that its version-download event
                            // reaches PublishDefaultVersionInfo.
                            bgm.DefaultVersionHanlder += OnDefaultVersionHanlder;
                        }
                        break;
                    case "网易云音乐":
                        if (!(bgm is CloudMusic))
                        {
                            bgm = new CloudMusic();
                            bgm.DefaultVersionHanlder += OnDefaultVersionHanlder;
                        }
                        break;
                    case "QQ音乐":
                        if (!(bgm is QQMusic))
                        {
                            bgm = new QQMusic();
                            bgm.DefaultVersionHanlder += OnDefaultVersionHanlder;
                        }
                        break;
                }

                if (bgm != null)
                {
                    bgm.SetProcess(pid);
                    bgm.SetMusicTitle(_title);
                    titleString = _title;

                    double max = 0;
                    double now = 0;
                    string _transString = "";
                    string _lyricString = bgm.GetLyricNow(ref _transString, ref max, ref now);
                    // This runs when the memory read gave no lyric and both times are still 0. The
                    // CloudMusic reader is then asked again, using the position the helper reports
                    // through shared memory and the newest song from the history database.
                    if (bgm is CloudMusic && String.IsNullOrEmpty(_lyricString) && max == 0 && now == 0)
                    {
                        positionProvider.UpdatePlatformProcess("CloudMusic", bgm.ProcessId);
                        double position = positionProvider.GetPlatformPosition();
                        string latestsong = songProvider.GetLatestCloudSong();

                        _lyricString = ((CloudMusic)bgm).GetLyricNow(position, latestsong, ref _transString, ref max, ref now);
                    }
                    lyricString = _lyricString;
                    transString = _transString;

                    progress = GetFormatTime(max, now);
                }
                else
                {
                    titleString = _title;
                }
            }
        }

        private void OnDefaultVersionHanlder(object sender, DefaultVersionArgs e)
        {
            PublishDefaultVersionInfo(e.MusicType, e.DownloadLink);
        }


        private void PublishDefaultVersionInfo(string musicType, string downloadLink)
        {
            // Both values are needed, and an empty type or link is dropped without recording the
            // type.
            if (string.IsNullOrEmpty(musicType) || string.IsNullOrEmpty(downloadLink))
            {
                return;
            }

            // The type is recorded before the delayed publish, so later calls for it return at
            // once even during the 5 s wait.
            if (!musicTypeList.Contains(musicType))
            {
                musicTypeList.Add(musicType);

                Task.Run(() =>
                {
                    Thread.Sleep(5000);
                    messageBus.Publish(new DefaultVersionInfo(musicType, downloadLink));
                });
            }
        }

        public void CheckCurrentMusic()
        {
            try
            {
                if (player == null)
                {
                    player = PlayerFind.Instance;
                }

                string strMusicType = player.GetMusicType();

                string _title = player.FindTitle();

                // An empty player type publishes an all-empty snapshot, the same one sent when an
                // exception occurs.
                if (string.IsNullOrEmpty(strMusicType))
                {
                    PublishCurrentMusicInfo(String.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                }
                else
                {
                    string titleString = "";
                    string lyricString = "";
                    string transString = "";
                    string nextLyricString = "";
                    string progress = "";
                    bgmHelper.GetMusic(ref titleString, ref lyricString, ref transString, ref nextLyricString, ref progress);

                    // Text carrying the not-supported marker is blanked, so subscribers get only
                    // real titles and lyrics.
                    if (titleString.Contains("不支持"))
                    {
                        titleString = "";
                    }
                    if (lyricString.Contains("不支持"))
                    {
                        lyricString = "";
                    }

                    PublishCurrentMusicInfo(strMusicType, titleString, lyricString, transString, nextLyricString);
                }
            }

            catch (Exception ex)
            {
                logger.Error("MusicCore CheckCurrentMusic Exception：" + ex.Message);

                PublishCurrentMusicInfo(String.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }

        private void PublishCurrentMusicInfo(string playerType, string title, string lyric, string trans, string progress)
        {
            // Publishing on the thread pool keeps the caller from waiting on message-bus
            // subscribers.
            Task.Run(() =>
            {
                messageBus.Publish(new CurrentMusicInfo(playerType, title, lyric, trans, progress));
            });
        }

        [DllImport("user32")]
        private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);

        /// <summary>
        /// Takes milliseconds and returns "" when the length is 0 or less or the position is
        /// negative. For example, max 245600 and now 61400 become 246 s and 61 s after rounding,
        /// giving (01:01/04:06).
        /// </summary>
        private string GetFormatTime(double max, double now)
        {
            if (max <= 0 || now < 0)
            {
                return "";
            }
            max = max / 1000.0;
            now = now / 1000.0;
            int maxmin = 0;
            int maxsec = 0;
            int minmin = 0;
            int minsec = 0;
            // Math.Round uses banker's rounding, so 2.5 s rounds to 2 and 3.5 s rounds to 4.
            max = Math.Round(max);
            now = Math.Round(now);
            maxmin = (int)max / 60;
            maxsec = (int)max % 60;
            minmin = (int)now / 60;
            minsec = (int)now % 60;
            return string.Format("({0:00}:{1:00}/{2:00}:{3:00})", minmin, minsec, maxmin, maxsec);
        }
    }
}
