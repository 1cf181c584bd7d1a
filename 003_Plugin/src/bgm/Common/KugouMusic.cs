namespace bgm.Common
{
    /// <summary>
    /// 酷狗音乐: position and length from its memory, at the address the lyric service gives.
    /// </summary>
    public class KugouMusic : LyricPlayer
    {
        public KugouMusic() : base("kugou", "酷狗音乐")
        {
        }
    }
}
