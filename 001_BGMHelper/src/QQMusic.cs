namespace BGMHelper
{
    /// <summary>
    /// QQ音乐: the lyric service says where this version keeps its position and length.
    /// </summary>
    public class QQMusic : LyricPlayer
    {
        public QQMusic() : base("qqmusic")
        {
        }
    }
}
