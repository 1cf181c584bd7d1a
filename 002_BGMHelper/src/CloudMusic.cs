using System;
using System.Diagnostics;
using System.Text.Json;

namespace BGMHelper
{
    /// <summary>
    /// Holds the state used to locate playback data in that player's process.
    /// </summary>
    public class CloudMusic
    {
        private static IntPtr moduleBase = IntPtr.Zero;
        private static int offset = 0x7F79A0;
        private static AOBScan newscan = null;
        private static int processID = 0;
        private static string downloadLink;

        /// <summary>
        /// The play position at the base of cloudmusic.dll + offset. The lyric service is asked
        /// once per process whether its version can be read; when it can't, message gets the link
        /// of a supported version and the position is 0. An error answer is asked again next time.
        /// </summary>
        public static double GetPosition(int process_id, ref string message)
        {
            if (process_id == 0) return 0;
            if (processID != process_id)
            {
                processID = process_id;
                newscan = new AOBScan((uint)process_id);
                moduleBase = IntPtr.Zero;
                downloadLink = null;
            }
            if (downloadLink == null)
            {
                var info = FileVersionInfo.GetVersionInfo(Process.GetProcessById(process_id).MainModule.FileName);
                var version = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
                try
                {
                    using var answer = JsonDocument.Parse(ToolsHelper.HttpGet($"{ToolsHelper.QueryUrl}?action=address&player=cloudmusic&version={version}"));
                    var code = answer.RootElement.GetProperty("code").GetInt32();
                    if (code == 0) downloadLink = "";
                    if (code == 1) downloadLink = answer.RootElement.GetProperty("download").GetString();
                }
                catch (Exception e)
                {
                    Console.WriteLine("BGMHelper CloudMusic Query Exception:" + e.Message);
                }
                if (downloadLink == null) return 0;
            }
            if (downloadLink != "")
            {
                message = downloadLink;
                return 0;
            }
            if (moduleBase == IntPtr.Zero)
            {
                foreach (ProcessModule module in Process.GetProcessById(process_id).Modules)
                {
                    if (string.Equals(module.ModuleName, "cloudmusic.dll", StringComparison.OrdinalIgnoreCase)) moduleBase = module.BaseAddress;
                }
                if (moduleBase == IntPtr.Zero) return 0;
            }
            return newscan.GetDouble(moduleBase + offset);
        }
    }
}
