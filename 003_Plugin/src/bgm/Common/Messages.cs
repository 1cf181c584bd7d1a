namespace bgm.Common
{
    public class ShowMainWindow
    {
    }

    public class MainWindowClose
    {
    }

    /// <summary>
    /// A player version that can't be read, and the link of one that can.
    /// </summary>
    public class DefaultVersionInfo
    {
        public DefaultVersionInfo(string musicType, string downloadLink)
        {
            MusicType = musicType;
            DownloadLink = downloadLink;
        }

        public string MusicType { get; }
        public string DownloadLink { get; }
    }

    /// <summary>
    /// The answer to a check: Progress is the time text.
    /// </summary>
    public class CurrentMusicInfo
    {
        public CurrentMusicInfo(string playerType, string title, string lyric, string trans, string progress)
        {
            PlayerType = playerType;
            Title = title;
            Lyric = lyric;
            Trans = trans;
            Progress = progress;
        }

        public string PlayerType { get; }
        public string Title { get; }
        public string Lyric { get; }
        public string Trans { get; }
        public string Progress { get; }
    }
}
