/*
 * The music source that BgmShowService subscribes to and starts. Start begins its work, and
 * MusicInfoChanged hands over the platform, title, lyric, translation and time text as read-only
 * values fixed in the constructor.
 */
using System;

namespace bgm.Abstract
{
    public interface IMusicCore
    {
        event EventHandler<MusicInfoChagedArgs> MusicInfoChanged;
        void Start();
        void CheckCurrentMusic();
    }

    /// <summary>
    /// What MusicCore's polling pass found. NextLyric carries the helper's time text "(mm:ss/mm:ss)".
    /// </summary>
    public class MusicInfoChagedArgs : EventArgs
    {
        public MusicInfoChagedArgs(string platform, string title, string lyric, string trans, string nextLyric)
        {
            Platform = platform;
            Title = title;
            Lyric = lyric;
            Trans = trans;
            NextLyric = nextLyric;
        }

        public string Platform { get; }
        public string Title { get; }
        public string Lyric { get; }
        public string Trans { get; }
        public string NextLyric { get; }
    }
}
