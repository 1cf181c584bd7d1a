using System;

namespace bgm.Common
{
    public class QQMusic : BGMProtocol
    {
        private int processID;

        public override event EventHandler<DefaultVersionArgs> DefaultVersionHanlder;

        public override bool SetProcess(int processID)
        {
            this.processID = processID;
            return true;
        }

        public override bool SetMusicTitle(string title)
        {
            return true;
        }

        public override string GetLyricNow(ref string transLyric, ref double max, ref double now)
        {
            return "";
        }

        public override int ProcessId => processID;
    }
}
