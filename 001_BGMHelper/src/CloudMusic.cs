using System;
using System.Globalization;
using System.Text.Json;

namespace BGMHelper
{
    /// <summary>
    /// 网易云音乐: the position is at cloudmusic.dll + 0x7F79A0, the song is the latest one in its
    /// local database.
    /// </summary>
    public class CloudMusic : LyricPlayer
    {
        private static readonly int offset = 0x7F79A0;

        public CloudMusic() : base("cloudmusic")
        {
        }

        public override string GetLyricNow(ref string trans, ref double max, ref double now, ref string downloadLink)
        {
            try
            {
                newscan ??= new AOBScan((uint)processID);
                // The service is asked only whether this version can be read; where is known.
                if (GetAddress(player, processID, newscan, ref downloadLink) == null)
                {
                    return "";
                }
                using var song = JsonDocument.Parse(tools.GetLatestCloudSong());
                now = newscan.GetDouble("cloudmusic.dll", offset) * 1000;
                double.TryParse(Text(song.RootElement, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out max);
                return GetLyric(player, Text(song.RootElement, "name"), Text(song.RootElement, "id")).LineAt(now, ref trans);
            }
            catch (Exception e)
            {
                tools.Debug($"CloudMusic GetLyricNow Exception:{e.Message}");
                return "";
            }
        }
    }
}
