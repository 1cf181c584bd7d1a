using System;
using Newtonsoft.Json.Linq;

namespace bgm.Common
{
    /// <summary>
    /// 网易云音乐: the position is in cloudmusic.dll at 0x7F79A0; the lyric service only says whether the
    /// version is supported. When that can't be read here, MusicCore hands in the helper's position
    /// and the latest song of the player's database.
    /// </summary>
    public class CloudMusic : LyricPlayer
    {
        public CloudMusic() : base("cloudmusic", "网易云音乐", "cloudmusic.dll", "7F79A0")
        {
        }

        /// <summary>
        /// position in seconds; latestSong is the JSON of the song (id, name, duration in ms).
        /// </summary>
        public string GetLyricNow(double position, string latestSong, ref string transLyric, ref double max, ref double now)
        {
            try
            {
                JObject song = JObject.Parse(latestSong);
                now = position * 1000;
                max = (double?)song["duration"] ?? 0;
                return GetLyricLine("cloudmusic", (string)song["name"], (string)song["id"], now, ref transLyric);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
