/*
 * Exchanges data with a separate helper executable through two named 1 KB memory-mapped files.
 * UpdatePlatformProcess writes platform=processId into one map, first starting the helper when no
 * process of that name is running. GetPlatformPosition reads platform=position from the other map
 * and returns the position as a double, or 0 when nothing usable is there. A download=link entry
 * instead schedules a one-time version notice on the message bus. Both methods need the maps Init
 * creates, and after Dispose releases them, both return early.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading.Tasks;
using Calabash.Common;
using bgm.Abstract;
using bgm.Common;

namespace bgm.Service
{
    [Calabash.Common.Inject(Calabash.Common.LifetimeType.Singleton)]
    public class PositionProvider : IPositionProvider, IDisposable
    {
        private  readonly ILogger logger;
        private readonly Calabash.Common.IMessageBus messageBus;

        /// <summary>
        /// Map that this process writes the player's platform and process id into.
        /// </summary>
        private MemoryMappedFile processMemory;
        /// <summary>
        /// Map that is read back for the player position.
        /// </summary>
        private MemoryMappedFile positionMemory;
        private readonly string PLATFORM_PROCESS_INFO = "PLATFORM_PROCESS_INFO";
        private readonly string PLATFORM_POSITION_INFO = "PLATFORM_POSITION_INFO";

        /// <summary>
        /// Makes the download notice go out once per provider instance.
        /// </summary>
        private bool firstDownloadTip = true;

        public PositionProvider(ILoggerProvider loggerProvider, Calabash.Common.IMessageBus messageBus)
        {
            this.logger = loggerProvider.GetLogger("BGM.PositionProvider");
            this.messageBus = messageBus;
            Init();
        }

        private void Init()
        {
            try
            {
                // CreateOrOpen lets either side start first, since the map is shared by name. If
                // creation fails, the fields stay null and the other methods return early or give
                // 0.
                processMemory = MemoryMappedFile.CreateOrOpen(PLATFORM_PROCESS_INFO, 1024);
                positionMemory = MemoryMappedFile.CreateOrOpen(PLATFORM_POSITION_INFO, 1024);
            }
            catch (Exception ex)
            {
                logger.Error("Create Memory Exception:" + ex.Message);
            }
        }

        private void StartHelper()
        {
            try
            {
                int pid = Process.GetCurrentProcess().Id;
                Process process = new Process();
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "bgm-helper.exe"),
                    ArgumentList = { $"--parent-process-id={pid}" },
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    RedirectStandardInput = false,
                    CreateNoWindow = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                process.StartInfo = processStartInfo;
                process.Start();
            }
            catch (Exception ex)
            {
                logger.Error("Start Helper Exception:" + ex.Message);
            }
        }

        public void UpdatePlatformProcess(string platform, int processId)
        {
            if (processMemory == null)
            {
                return;
            }
            try
            {
                // The helper is found by process name, so any process with that name counts as
                // running and no second copy is started.
                Process[] processes = Process.GetProcessesByName("bgm-helper");
                if (processes.Length == 0)
                {
                    StartHelper();
                }

                // For example, platform P with process id 4321 writes the UTF-8 text P=4321 at
                // offset 0.
                string info = $"{platform}={processId}";
                byte[] buffer = Encoding.UTF8.GetBytes(info);

                using (MemoryMappedViewAccessor accessor = processMemory.CreateViewAccessor(0, 1024))
                {
                    accessor.WriteArray(0, buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Update Platform Process Info Exception:" + ex.Message);
            }
        }

        public double GetPlatformPosition()
        {
            try
            {
                if (positionMemory == null)
                {
                    return 0;
                }

                // The whole 1 KB view is read. Trailing NUL padding is removed before the text is
                // split on the first '='.
                byte[] buffer = new byte[1024];
                using (MemoryMappedViewAccessor accessor = positionMemory.CreateViewAccessor(0, 1024))
                {
                    accessor.ReadArray(0, buffer, 0, buffer.Length);
                    string positionInfo = Encoding.UTF8.GetString(buffer);
                    if (string.IsNullOrEmpty(positionInfo))
                    {
                        return 0;
                    }

                    // The split keeps at most two parts: P=61.5 gives P and 61.5, and any further
                    // '=' stays inside the value.
                    string [] infoArray = positionInfo.Replace("\0", "").Trim().Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (infoArray == null || infoArray.Length < 2)
                    {
                        return 0;
                    }

                    string platform = infoArray[0];
                    string position = infoArray[1];
                    // This entry carries a download link instead of a position, and the method
                    // returns 0 every time it is seen.
                    if (platform == "download")
                    {
                        if (firstDownloadTip)
                        {
                            firstDownloadTip = false;

                            Task.Run(() =>
                            {
                                System.Threading.Thread.Sleep(5000);
                                // The notice has an empty music type because the entry names no
                                // player.
                                messageBus.Publish(new DefaultVersionInfo(String.Empty, position));
                            });
                        }
                        return 0;
                    }

                    // A value that double.TryParse rejects gives 0, the same result as no data.
                    if (double.TryParse(position, out double pos))
                    {
                        return pos;
                    }
                    return 0;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Get Platform Position Info Exception:" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// The fields are set to null so later calls return early instead of using disposed maps.
        /// </summary>
        public void Dispose()
        {
            try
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
            }
            catch (Exception ex)
            {
                logger.Error("Memory Dispose Exception:" + ex.Message);
            }
        }
    }
}
