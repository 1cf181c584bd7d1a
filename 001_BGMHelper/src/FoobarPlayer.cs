namespace BGMHelper
{
    /// <summary>
    /// foobar2000: the lyric service says where this version keeps its position and length.
    /// </summary>
    public class FoobarPlayer : LyricPlayer
    {
        public FoobarPlayer() : base("foobar2000")
        {
        }
    }
}
