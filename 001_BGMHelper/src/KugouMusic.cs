namespace BGMHelper
{
    /// <summary>
    /// 酷狗音乐: the lyric service says where this version keeps its position and length.
    /// </summary>
    public class KugouMusic : LyricPlayer
    {
        public KugouMusic() : base("kugou")
        {
        }
    }
}
