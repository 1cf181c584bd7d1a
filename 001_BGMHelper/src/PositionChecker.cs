/*
 * Runs a helper loop that talks to another process through two named memory-mapped files: every
 * 500 ms it reads a "name=id" record from the process-info map and writes a "download=..." or
 * "position=..." UTF-8 message into the first 1024 bytes of the position map. Start is the single
 * entry point and never returns; it records the parent process ID, opens both maps once, starts
 * the parent watcher and then loops. All state is static and shared with the watcher task, which
 * disposes the maps and kills this process once the parent ID no longer appears in the process
 * list.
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
        /// Both names must match maps already created by the other process, or OpenExisting fails.
        /// </summary>
        private static readonly string PLATFORM_PROCESS_INFO = "PLATFORM_PROCESS_INFO";
        private static readonly string PLATFORM_POSITION_INFO = "PLATFORM_POSITION_INFO";
        private static MemoryMappedFile processMemory;
        private static MemoryMappedFile positionMemory;
        /// <summary>
        /// Starts empty, so the first non-empty name read counts as a new platform.
        /// </summary>
        private static string platformName = "";
        private static int processId = 0;
        private static int parentProcessId = 0;

        /// <summary>
        /// The maps are opened only here; if the first open throws, neither field is set, and if
        /// only the second throws, positionMemory stays null and UpdatePositionInfo returns early
        /// on every pass.
        /// </summary>
        private static void OpenMemory()
        {
            try
            {
                processMemory = MemoryMappedFile.OpenExisting(PLATFORM_PROCESS_INFO);
                positionMemory = MemoryMappedFile.OpenExisting(PLATFORM_POSITION_INFO);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 后台开启线程监控父进程是否存活，如果已经退出，则本身程序自动退出
        /// 以免出现父进程退出了，本进程一直存在的不正常情况
        /// </summary>
        private static void CheckParent()
        {
            // Zero means no parent was given, so no watcher is started.
            if (parentProcessId == 0)
            {
                return;
            }
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        var exist = false;
                        var processes = Process.GetProcesses();
                        foreach (Process item in processes)
                        {
                            if (item.Id == parentProcessId)
                            {
                                exist = true;
                                break;
                            }
                        }
                        // When the parent is gone, the maps are released before the kill; any
                        // exception in a pass is swallowed and the check repeats after 3 seconds.
                        if (!exist)
                        {
                            if (processMemory != null)
                            {
                                processMemory.Dispose();
                                processMemory = null;
                            }
                            if (positionMemory != null)
                            {
                                positionMemory.Dispose();
                                positionMemory = null;
                            }
                            Process.GetCurrentProcess().Kill();
                        }
                    }
                    catch { }
                    Thread.Sleep(3000);
                }
            });
        }

        public static void Start(int parent_process_id)
        {
            // Set before CheckParent, which reads it to decide whether to watch.
            parentProcessId = parent_process_id;
            OpenMemory();

            CheckParent();
            while (true)
            {
                try
                {
                    UpdateProcessInfo();

                    string download = string.Empty;
                    double position = 0;

                    string content = string.Empty;
                    if (!string.IsNullOrEmpty(download))
                    {
                        //发送下载消息
                        content = "download=" + download;
                    }
                    else
                    {
                        //发送进度消息
                        content = string.Format("position={0}", position);
                    }

                    UpdatePositionInfo(content);
                }
                catch (Exception)
                {
                }
                // Exceptions from a pass are ignored, so polling goes on at a 500 ms interval.
                Thread.Sleep(500);
            }
        }

        private static void UpdatePositionInfo(string content)
        {
            if (string.IsNullOrEmpty(content) || positionMemory == null)
            {
                return;
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                using (MemoryMappedViewAccessor accessor = positionMemory.CreateViewAccessor(0, 1024))
                {
                    // Only bytes.Length bytes are written from offset 0; a message longer than the
                    // 1024-byte view throws and is swallowed.
                    accessor.WriteArray(0, bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void UpdateProcessInfo()
        {
            if (processMemory == null)
            {
                return;
            }
            try
            {
                byte[] bytes = new byte[1024];
                using (MemoryMappedViewAccessor accessor = processMemory.CreateViewAccessor(0, 1024))
                {
                    accessor.ReadArray(0, bytes, 0, bytes.Length);
                    string content = Encoding.UTF8.GetString(bytes);
                    if (string.IsNullOrEmpty(content))
                    {
                        return;
                    }
                    // The 1024-byte buffer decodes with trailing NULs, which are removed before
                    // splitting; for example "abc=1234" followed by zeros yields name "abc" and id
                    // 1234.
                    content = content.Replace("\0", "").Trim();
                    string[] values = content.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (values == null || values.Length < 2)
                    {
                        return;
                    }
                    string name = values[0];
                    // An id that fails to parse becomes 0.
                    int.TryParse(values[1], out int id);
                    // The id is stored only when the name changes, so a new id under the same name
                    // is not picked up.
                    if (platformName != name)
                    {
                        //不是同一平台
                        platformName = name;
                        processId = id;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
