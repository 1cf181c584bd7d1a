/*
 * Runs the helper's endless loop through two shared memory maps owned by another process. Every
 * 500 ms it reads "name=pid" text from the process map and asks the matching player class for a
 * play position. It then writes "download=<link>" or "position=<value>" into the position map.
 * Both maps are only opened, never created; if opening fails, the null fields make reads or writes
 * be skipped. A background task kills this process once the parent pid is no longer running. The
 * static platformName and processId carry the last player seen from one loop pass to the next.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BGMHelper
{
    public class PositionChecker
    {
        /// <summary>
        /// Both map names must match the names used by the process that creates the maps.
        /// </summary>
        private static readonly string PLATFORM_PROCESS_INFO = "PLATFORM_PROCESS_INFO";
        private static readonly string PLATFORM_POSITION_INFO = "PLATFORM_POSITION_INFO";
        private static string platformName = "";
        private static int processId = 0;
        private static int parentProcessId = 0;
        private static MemoryMappedFile processMemory;
        private static MemoryMappedFile positionMemory;
        /// <summary>
        /// If the first open succeeds and the second fails, processMemory stays set while
        /// positionMemory stays null, so reading continues but writing is skipped.
        /// </summary>
        private static void OpenMemory()
        {
            try
            {
                processMemory = MemoryMappedFile.OpenExisting(PLATFORM_PROCESS_INFO);
                positionMemory = MemoryMappedFile.OpenExisting(PLATFORM_POSITION_INFO);
            }
            catch(Exception e)
            {
                Console.WriteLine("BGMHelper Open Memory Exception:"+e.Message);
            }
        }
        private static void CheckParent()
        {
            // A parent id of 0 turns the watch off entirely.
            if (parentProcessId == 0) return;
            // Checks every 3 seconds whether any running process has the parent's id; any
            // exception in a pass is swallowed and the check repeats.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        var hasParent = false;
                        var processes = Process.GetProcesses();
                        foreach (var process in processes)
                        {
                            if (process.Id == parentProcessId)
                            {
                                hasParent = true;
                                break;
                            }
                        }
                        if(!hasParent)
                        {
                            Console.WriteLine("BGMHelper未检测到父进程，自动关闭");
                            if(processMemory!=null)
                            {
                                processMemory.Dispose();
                                processMemory = null;
                            }
                            if (positionMemory != null)
                            {
                                positionMemory.Dispose();
                                positionMemory = null;
                            }
                            // The maps are disposed before the kill so this process's handles are
                            // closed first.
                            Process.GetCurrentProcess().Kill();
                        }
                    }
                    catch
                    {

                    }
                    Thread.Sleep(3000);
                }
            });

        }
        /// <summary>
        /// Never returns. The maps are opened and the watch is started before the loop, since each
        /// pass relies on both.
        /// </summary>
        public static void Start(int parent_process_id)
        {
            parentProcessId = parent_process_id;
            OpenMemory();
            CheckParent();
            while (true)
            {
                try
                {
                    UpdateProcessInfo();
                    var message = "";
                    double position = 0;
                    // An unknown or empty name matches no branch, so position stays 0 and
                    // "position=0" is written.
                    if(platformName=="CloudMusic")
                    {
                        position = CloudMusic.GetPosition(processId, ref message);
                    }
                    if (platformName == "KugouMusic")
                    {
                        position = KugouMusic.GetPosition(processId, ref message);
                    }
                    if (platformName == "QQMusic")
                    {
                        position = QQMusic.GetPosition(processId, ref message);
                    }
                    var content = "";
                    // A non-empty message, such as a download link from CloudMusic, takes
                    // precedence over the position.
                    if (!string.IsNullOrEmpty(message))
                    {
                        content = "download=" + message;
                    }else
                    {
                        // Formatted with the current culture, for example "position=12.5" under a
                        // culture that uses a period.
                        content= string.Format("position={0}",position);
                    }
                    UpdatePositionInfo(content);
                }
                catch (Exception e)
                {
                    Console.WriteLine("BGMHelper PositionChecker Exception:" + e.Message);

                }
                Thread.Sleep(500);

            }
        }
        /// <summary>
        /// The payload is copied into a fixed 1024-byte block padded with zeros and is cut off past
        /// 1024 bytes.
        /// </summary>
        private static void UpdatePositionInfo(string content)
        {
            if (string.IsNullOrEmpty(content)||positionMemory==null) return;
            Console.WriteLine("BGMHelper Update Position Info: " + content);
            try
            {
                byte[] textBytes = Encoding.UTF8.GetBytes(content);
                byte[] contentBytes = new byte[1024];
                Array.Copy(textBytes, contentBytes, Math.Min(textBytes.Length, contentBytes.Length));
                using (MemoryMappedViewAccessor accessor = positionMemory.CreateViewAccessor(0, 1024))
                {
                    // The whole block is written each time, so the zero padding overwrites
                    // leftovers of a longer earlier message.
                    accessor.WriteArray(0, contentBytes, 0, contentBytes.Length);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("BGMHelper Update Position Info Exception:" + e.Message);
            }
        }


        private static void UpdateProcessInfo()
        {
            if (processMemory == null) return;
            try
            {
                byte[] contentBytes = new byte[1024];
                using (MemoryMappedViewAccessor accessor = processMemory.CreateViewAccessor(0, 1024))
                {
                    accessor.ReadArray(0, contentBytes, 0, contentBytes.Length);
                    // The block decodes to 1024 characters, with trailing zeros as '\0', which the
                    // next step removes.
                    var processInfo = Encoding.UTF8.GetString(contentBytes);
                    if (string.IsNullOrEmpty(processInfo)) return;
                    processInfo=processInfo.Replace("\0","").Trim();
                    Console.WriteLine("BGMHelper Update Process Info: " + processInfo);
                    // "CloudMusic=1234" gives the name CloudMusic and the pid 1234; any parts
                    // after the second are ignored.
                    var infos = processInfo.Split('=', StringSplitOptions.RemoveEmptyEntries);
                    if (infos == null || infos.Length < 2) return;
                    var display_name = infos[0];
                    // A pid that does not parse becomes 0, which CloudMusic.GetPosition answers
                    // with 0.
                    int.TryParse(infos[1], out int process_id);
                    // A new name or a new pid under the same name (the player restarted) is
                    // taken.
                    if (platformName != display_name || processId != process_id)
                    {
                        platformName = display_name;
                        processId = process_id;
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("BGMHelper Update Process Info Exception:" + e.Message);
            }
           
        }
    }
}
