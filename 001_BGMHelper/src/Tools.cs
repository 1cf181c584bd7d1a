/*
 * Wraps a music player's local SQLite play-history database, with logging, time formatting and
 * process queries alongside. Instance lazily builds one shared object. Its constructor opens the
 * database and starts a background loop. GetLatestCloudSong reads the newest history row and
 * stores its id, and the loop then deletes every other history row. Both database paths lock
 * cloudMusicLock around the shared connection. Database, path and dispose failures are logged
 * through Debug rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BGMHelper
{
    public class Tools : IDisposable
    {
        /// <summary>
        /// The single shared instance, created on the first Instance call.
        /// </summary>
        private static Tools _tools = null;
        private SQLiteConnection cloudMusicConn = null;
        // The background cleanup and GetLatestCloudSong share the connection, one at a time.
        private readonly object cloudMusicLock = new object();
        /// <summary>
        /// The path is relative, so the log goes to the working directory. The date is fixed when
        /// the instance is built, so one run keeps writing one file.
        /// </summary>
        private string logFilePath = $"log_{DateTime.Now.ToString("yyyyMMdd")}.txt";

        /// <summary>
        /// Id of the newest history row last read by GetLatestCloudSong. While it is null or empty,
        /// the cleanup loop deletes nothing.
        /// </summary>
        private string cloudMusicSongId = null;

        [DllImport("kernel32.dll")]
        static extern bool IsWow64Process(
            [In] IntPtr process,
            [Out] out bool wow64Process);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileNameW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName(
            [In] IntPtr hModule,  // handle to DLL module
            [Out] StringBuilder lpFilename,  // full path buffer
            [In, MarshalAs(UnmanagedType.U4)] int nSize
            );

        private Tools()
        {
            Init();
            ClearCloudMusicHistory();
        }

        public static Tools Instance()
        {
            if (_tools == null)
            {
                _tools = new Tools();
            }

            return _tools;
        }

        private void Init()
        {
            // The database sits at a fixed path under local application data. If it is absent, the
            // connection stays null and each GetLatestCloudSong call retries Init.
            string databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Netease\\CloudMusic\\Library\\webdb.dat");
            if (!File.Exists(databasePath))
            {
                Debug($"Tools Init {databasePath} don't exists!");
                return;
            }

            try
            {
                cloudMusicConn = new SQLiteConnection($"data source={databasePath}");
                cloudMusicConn.Open();
            }
            catch (Exception e)
            {
                Debug($"Tools Open DataBase Exception:{e.Message}");
                // Left null, so the next GetLatestCloudSong tries to open it again.
                cloudMusicConn?.Dispose();
                cloudMusicConn = null;
            }

            string needLog = cloudMusicConn == null ? "is" : "is not";
            Debug($"Toos cloudMusicConn {needLog} null");
        }
        private void ClearCloudMusicHistory()
        {
            Task.Factory.StartNew(() =>
            {
                // The first pass waits 10 seconds, then the loop repeats every 30 minutes for the
                // life of the process.
                Thread.Sleep(TimeSpan.FromSeconds(10));
                while (true)
                {
                    if (!string.IsNullOrEmpty(cloudMusicSongId))
                    {
                        try
                        {
                            // Removes every history row except the last-read song, so the newest
                            // entry survives. The lock keeps this from overlapping a read in
                            // GetLatestCloudSong.
                            lock (cloudMusicLock)
                            using (SQLiteCommand cmd = new SQLiteCommand("delete from historyTracks where id <> @id", cloudMusicConn))
                            {
                                cmd.Parameters.AddWithValue("@id", cloudMusicSongId);
                                int rowCount = cmd.ExecuteNonQuery();
                                Debug($"Tools Clear CloudMusic History {rowCount} Rows");
                            }
                        }
                        catch (Exception e)
                        {
                            Debug($"Tools Clear CloudMusic History Exception:{e.Message}");
                        }
                    }
                    Thread.Sleep(TimeSpan.FromMinutes(30));
                }
            });
        }


        public string GetLatestCloudSong()
        {
            string songName = string.Empty;

            if (cloudMusicConn == null)
            {
                Init();
            }

            if (cloudMusicConn == null)
            {
                // No database gives an empty string, while a failing query gives null, so callers
                // see two distinct values.
                return songName;
            }

            try
            {
                lock (cloudMusicLock)
                using (SQLiteCommand cmd = new SQLiteCommand("select * from historyTracks order by playtime desc limit 1", cloudMusicConn))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // select * relies on column order: 0 is play time, 1 is id, 2 is song
                        // name. With limit 1 this runs at most once. An empty table leaves
                        // songName empty and the stored id unchanged.
                        while (reader.Read())
                        {
                            long playTime = reader.GetInt64(0);
                            cloudMusicSongId = reader.GetString(1);
                            songName = reader.GetString(2);
                        }
                        return songName;
                    }
                }
            }
            catch (Exception e)
            {
                Debug($"Tools GetLatestCloudSong Exception:{e.Message}");
                return null;
            }
        }


        public bool Is32BitProcess(int processId)
        {
            // On a 64-bit OS, IsWow64Process reports true for a 32-bit process under emulation. A
            // process that cannot be found or opened counts as not 32-bit.
            if (Environment.Is64BitOperatingSystem)
            {
                IntPtr handle;
                Process process = null;
                try
                {
                    process = Process.GetProcessById(processId);
                    handle = process.Handle;
                }
                catch
                {
                    process?.Dispose();
                    return false;
                }

                bool wow64;
                using (process)
                    IsWow64Process(handle, out wow64);
                return wow64;
            }
            // A 32-bit OS runs only 32-bit processes.
            return true;
        }
        /// <summary>
        /// Inputs are milliseconds, seconds are truncated and minutes are not capped. For example,
        /// max 185000 and now 65000 give (01:05/03:05).
        /// </summary>
        public string GetFormatTime(double max, double now)
        {
            if (max <= 0 || now < 0)
            {
                return "";
            }

            max = max / 1000;
            now = now / 1000;

            int maxm = (int)max / 60;
            int maxs = (int)max % 60;
            int nowm = (int)now / 60;
            int nows = (int)now % 60;

            return string.Format("({0:00}:{1:00}/{2:00}:{3:00})", nowm, nows, maxm, maxs);
        }

        public string GetCurrentPath()
        {
            try
            {
                StringBuilder filename = new StringBuilder(1024);
                // A zero module handle yields the running executable's path. Removing its file
                // name leaves the folder with a trailing separator.
                GetModuleFileName(IntPtr.Zero, filename, filename.Capacity);
                string filepath = filename.ToString();
                string filePathName = Path.GetFileName(filepath);
                return filepath.Replace(filePathName, "");
            }
            catch (Exception e)
            {
                Debug($"Tools GetCurrentPath Exception:{e.Message}");
                return "";
            }
        }

        /// <summary>
        /// Each call appends one line stamped with the local time.
        /// </summary>
        public void Debug(string content)
        {
            var logs = new List<string>();
            logs.Add(string.Format("{0} {1}", DateTime.Now, content));
            File.AppendAllLines(logFilePath, logs);
        }

        public void Dispose()
        {
            try
            {
                // Errors while closing are logged, not thrown.
                if (cloudMusicConn != null)
                {
                    cloudMusicConn.Close();
                    cloudMusicConn.Dispose();
                }
            }
            catch (Exception e)
            {
                Debug($"Tools Dispose Exception:{e.Message}");
            }
        }
    }
}
