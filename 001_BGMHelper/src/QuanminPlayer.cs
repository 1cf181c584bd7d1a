/*
 * Adapts one player to BGMProtocol: it remembers the target process ID and latest title, and in
 * place of lyrics returns a fixed message that only desktop lyrics are supported.
 */
using System.IO.MemoryMappedFiles;

namespace BGMHelper
{
    /// <summary>
    /// 全民播放器
    /// </summary>
    public class QuanminPlayer : BGMProtocol
    {
        private string lastTitle = "";
        private string musicTitle = "";
        private int processID;
        private AOBScan newscan;

        public QuanminPlayer()
        {
        }

        public override bool SetProcess(int processID)
        {
            // A changed ID clears newscan; the same ID leaves it as is, and the call returns true
            // either way.
            if (this.processID != processID)
            {
                this.processID = processID;
                newscan = null;
            }
            return true;
        }

        public override bool SetMusicTitle(string title)
        {
            if (title != lastTitle)
            {
                lastTitle = title;
                musicTitle = title;
            }
            return true;
        }

        public override string GetLyricNow(ref string trans, ref double max, ref double now, ref string downloadLink)
        {
            return "该播放器暂时不支持歌词显示，只支持桌面歌词";
        }

        public override int ProcessId => processID;
    }
}
