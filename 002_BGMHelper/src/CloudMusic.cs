using System;

namespace BGMHelper
{
    /// <summary>
    /// Holds the state used to locate playback data in that player's process.
    /// </summary>
    public class CloudMusic
    {
        private static IntPtr Music = IntPtr.Zero;
        private static int offset = 0x7F79A0;
        private static AOBScan newscan = null;
        private static int processID = 0;
        private static string downloadLink;
    }
}
