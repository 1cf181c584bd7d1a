namespace BGMHelper
{
    /// <summary>
    /// 酷我音乐: the lyric service says where this version keeps its position and length.
    /// </summary>
    public class KuwoMusic : LyricPlayer
    {
        public KuwoMusic() : base("kuwo")
        {
        }
    }
}
