/*
 * Each GetMusic call, under one lock, picks the player from the configured platform. It writes the
 * player's name, window title, process id and bitness as "name#title#pid#bit" into a shared
 * 1024-byte map, and keeps a helper process of that bitness running. It then parses the helper's
 * answer from a second map. When no player window is found, both maps are zeroed. The constructor
 * creates both maps. If that fails, GetMusic returns without touching its ref arguments. Dispose
 * closes the maps under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using Calabash.Common;
using bgm.Abstract;
using bgm.Common;

namespace bgm.Service
{
    /// <summary>
    /// The console app's side of helper 001: writes the player record to PLATFORM_PROCESS_INFO,
    /// keeps the helper of the player's bitness running, and reads PLATFORM_MUSIC_INFO back.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class BgmHelper : IBgmHelper
    {
        private readonly ILogger logger;
        private readonly IAppConfig appConfig;
        /// <summary>
        /// Serializes GetMusic and Dispose. It also guards the helpers dictionary, because only
        /// GetMusic reaches KeepHelper.
        /// </summary>
        private readonly object sync = new object();
        private MemoryMappedFile processMemory;
        private MemoryMappedFile musicMemory;
        /// <summary>
        /// One helper process per key, "x86" or "x64". An exited entry stays here until KeepHelper
        /// replaces or removes it.
        /// </summary>
        private readonly Dictionary<string, Process> helpers = new Dictionary<string, Process>();

        /// <summary>
        /// IAppConfig.PlatformMode to the player type; 0 (and any other value) finds any player.
        /// </summary>
        private static readonly Dictionary<int, string> platforms = new Dictionary<int, string> {
            { 1, "网易云音乐" }, { 2, "QQ音乐" }, { 3, "酷狗音乐" }, { 4, "酷我音乐" },
            { 5, "喜马拉雅" }, { 6, "foobar2000" }, { 7, "全民K歌" }, { 8, "汽水音乐" },
        };

        [DllImport("user32")]
        private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        public BgmHelper(ILoggerProvider loggerProvider, IAppConfig appConfig)
        {
            this.logger = loggerProvider.GetLogger("BGM.BgmHelper");
            this.appConfig = appConfig;
            // The maps must exist before the helper starts: it only opens them.
            try
            {
                // Both maps are 1024 bytes, matching the fixed 1024-byte views that Write and Read
                // use.
                processMemory = MemoryMappedFile.CreateOrOpen("PLATFORM_PROCESS_INFO", 1024);
                musicMemory = MemoryMappedFile.CreateOrOpen("PLATFORM_MUSIC_INFO", 1024);
            }
            catch (Exception ex)
            {
                logger.Error("Create Memory Exception:" + ex.Message);
            }
        }

        public void GetMusic(ref string title, ref string lyric, ref string trans, ref string nextLyric, ref string progress)
        {
            lock (sync)
            {
                if (processMemory == null || musicMemory == null)
                {
                    return;
                }
                try
                {
                    PlayerFind player = PlayerFind.Instance;
                    // For example, PlatformMode 2 limits the search to the second entry's player.
                    // 0 or an unknown value such as 9 gives "", which searches every player.
                    player.Platform = platforms.TryGetValue(appConfig.PlatformMode, out string platform) ? platform : "";
                    IntPtr hwnd = player.FindHander();
                    // No window was found: both maps are zeroed and the ref arguments are left as
                    // the caller passed them.
                    if (hwnd == IntPtr.Zero)
                    {
                        Write(processMemory, "");
                        Write(musicMemory, "");
                        return;
                    }
                    string name = player.GetMusicType();
                    if (name == "汽水音乐")
                    {
                        // 001 has no reader for it: it would hand the pid to the reader of the player before.
                        // No title or lyric: the player shows desktop lyrics only.
                        Write(processMemory, "");
                        // Only title and lyric are cleared. Trans, nextLyric and progress keep the
                        // caller's values, and the music map is neither written nor read.
                        title = lyric = "";
                        return;
                    }
                    string windowTitle = player.FindTitle(hwnd);
                    GetWindowThreadProcessId(hwnd, out int pid);
                    // A 32-bit player gets the x86 helper and everything else gets the x64 helper.
                    // When the check fails, Is32BitProcess returns false, so x64 is used.
                    string bit = Is32BitProcess(pid) ? "x86" : "x64";
                    Write(processMemory, $"{name}#{windowTitle}#{pid}#{bit}");
                    KeepHelper(bit);
                    // The music map can still hold an answer from an earlier record. The title
                    // check in ReadRecord keeps another song's lyric from showing.
                    ReadRecord(Read(musicMemory), name, windowTitle, ref title, ref lyric, ref trans, ref nextLyric, ref progress);
                }
                catch (Exception ex)
                {
                    logger.Error("GetMusic Exception:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// The helper's record: "title#lyric#trans#time" of this title, or a download link alone.
        /// Anything else (none, or another song's) gives the window title and no lyric.
        /// </summary>
        internal static void ReadRecord(string record, string name, string windowTitle, ref string title, ref string lyric, ref string trans, ref string nextLyric, ref string progress)
        {
            // Title always becomes the window title and lyric is always cleared. Trans, nextLyric
            // and progress change only in the branch that sets them.
            title = windowTitle;
            lyric = "";
            string[] parts = record.Split('#');
            // Example: the record "Song#line#tr#(01:02/03:04)" with window title "Song" gives
            // lyric "line", trans "tr" and nextLyric "(01:02/03:04)". With window title "Other",
            // only the title is set.
            if (parts.Length == 4 && parts[0] == windowTitle)
            {
                lyric = parts[1].Trim();
                trans = parts[2].Trim();
                nextLyric = parts[3].Trim();
            }
            else if (parts.Length == 1 && record.Length > 0)
            {
                // An empty record also splits into one part, so the length check keeps it from
                // setting progress. A record "abc" from player P gives progress "P=abc".
                progress = name + "=" + record;
            }
        }

        private static bool Is32BitProcess(int pid)
        {
            // A 32-bit system runs only 32-bit processes.
            if (!Environment.Is64BitOperatingSystem)
            {
                return true;
            }
            try
            {
                // A WOW64 process is a 32-bit process on 64-bit Windows. If IsWow64Process fails,
                // the process counts as 64-bit.
                return IsWow64Process(Process.GetProcessById(pid).Handle, out bool wow64) && wow64;
            }
            catch
            {
                // A process that has ended or cannot be opened counts as 64-bit.
                return false;
            }
        }

        /// <summary>
        /// Starts tools/&lt;bit&gt;/BGMHelper.exe again whenever the one started before has exited.
        /// </summary>
        private void KeepHelper(string bit)
        {
            // A live helper of this bitness is kept. If the earlier one has exited, it is
            // replaced, so the next poll restarts a dead helper.
            if (helpers.TryGetValue(bit, out Process helper) && !helper.HasExited)
            {
                return;
            }
            try
            {
                // The helper receives this process's id, and its working directory is its own
                // tools folder.
                helpers[bit] = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", bit, "BGMHelper.exe"),
                    ArgumentList = { $"--parent-process-id={Environment.ProcessId}" },
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", bit)
                });
            }
            catch (Exception ex)
            {
                // Drops the exited process, so the next GetMusic tries to start the helper again.
                helpers.Remove(bit);
                logger.Error("Start Helper Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// UTF-8 text, zero-padded to the 1024 bytes of the map.
        /// </summary>
        private static void Write(MemoryMappedFile memory, string text)
        {
            // The whole zeroed buffer is written, so a shorter text leaves no tail of the previous
            // one. Text over 1024 UTF-8 bytes makes GetBytes throw, and GetMusic logs that.
            byte[] buffer = new byte[1024];
            Encoding.UTF8.GetBytes(text, 0, text.Length, buffer, 0);
            using (var accessor = memory.CreateViewAccessor(0, 1024))
            {
                accessor.WriteArray(0, buffer, 0, buffer.Length);
            }
        }

        private static string Read(MemoryMappedFile memory)
        {
            byte[] buffer = new byte[1024];
            using (var accessor = memory.CreateViewAccessor(0, 1024))
            {
                accessor.ReadArray(0, buffer, 0, buffer.Length);
            }
            // Trailing zeros are padding. A map that is all zeros gives "".
            return Encoding.UTF8.GetString(buffer).TrimEnd('\0');
        }

        public void Dispose()
        {
            lock (sync)
            {
                // Set to null so that a GetMusic call after Dispose stops at its null check
                // instead of using a disposed map.
                processMemory?.Dispose();
                processMemory = null;
                musicMemory?.Dispose();
                musicMemory = null;
            }
        }
    }
}
