using System;

namespace bgm.Common
{
    /// <summary>
    /// 酷狗音乐: position and length from its memory, at the address the lyric service gives.
    /// </summary>
    public class KugouMusic : BGMProtocol
    {
        private int processID;
        private string musicTitle = "";

        public override event EventHandler<DefaultVersionArgs> DefaultVersionHanlder;

        public override bool SetProcess(int processID)
        {
            this.processID = processID;
            return true;
        }

        public override bool SetMusicTitle(string title)
        {
            musicTitle = title;
            return true;
        }

        public override string GetLyricNow(ref string transLyric, ref double max, ref double now)
        {
            return ReadLyricNow("kugou", "酷狗音乐", processID, musicTitle, ref transLyric, ref max, ref now, DefaultVersionHanlder);
        }

        public override int ProcessId => processID;
    }
}
