using System;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Common;
using Microsoft.Extensions.Hosting;
using Plugin.Abstract.Services;
using bgm.Abstract;

namespace bgm.Service
{
    /// <summary>
    /// Sets the live display going: the music polling, the text source's port listener, and the
    /// text sent on each MusicInfoChanged.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class BgmShowService : IBgmShowService, IHostedService
    {
        /// <summary>
        /// The text source's source_type.
        /// </summary>
        internal const string SourceId = "bgm";

        private readonly IMusicCore musicCore;
        private readonly IAppConfig appConfig;
        private readonly IObsPlusTextSourceSettingProvider textSource;

        public BgmShowService(IMusicCore musicCore, IAppConfig appConfig, IObsPlusTextSourceSettingProvider textSource)
        {
            this.musicCore = musicCore;
            this.appConfig = appConfig;
            this.textSource = textSource;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            musicCore.MusicInfoChanged += OnMusicInfoChanged;
            textSource.TextSourcePortListener();
            musicCore.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            musicCore.MusicInfoChanged -= OnMusicInfoChanged;
            return Task.CompletedTask;
        }

        private void OnMusicInfoChanged(object sender, MusicInfoChagedArgs args)
        {
            textSource.SetText(SourceId, GetText(args));
        }

        /// <summary>
        /// Title (with the time when ProgressMode is 1), then the lyric; the translation follows
        /// the lyric (1) or takes its own line (2). TipMode 1 drops the placeholder texts.
        /// </summary>
        internal string GetText(MusicInfoChagedArgs args)
        {
            string title = IsTip(args.Title) ? "" : args.Title;
            string lyric = IsTip(args.Lyric) ? "" : args.Lyric;
            if (appConfig.ProgressMode == 1 && !string.IsNullOrEmpty(args.NextLyric))
            {
                title += " " + args.NextLyric;
            }
            if (!string.IsNullOrEmpty(args.Trans))
            {
                if (appConfig.TranslationMode == 1)
                {
                    lyric += " " + args.Trans;
                }
                else if (appConfig.TranslationMode == 2)
                {
                    lyric += "\n" + args.Trans;
                }
            }
            return title + "\n" + lyric;
        }

        private bool IsTip(string text)
        {
            return appConfig.TipMode == 1 && (text.StartsWith("请打开支持的播放器") || text.Contains("不支持"));
        }
    }
}
