namespace bgm.Common
{
    /// <summary>
    /// QQ音乐: position and length from its memory, at the address the lyric service gives.
    /// </summary>
    public class QQMusic : LyricPlayer
    {
        public QQMusic() : base("qqmusic", "QQ音乐")
        {
        }
    }
}
