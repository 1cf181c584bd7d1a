/*
 * Reads the most recent track from a music player's local SQLite history database and keeps that
 * table pruned. The constructor opens the database under LocalApplicationData when the file
 * exists, then starts the cleanup task. GetLatestCloudSong reads the newest row by playtime and
 * records its id, and the cleanup task keeps that row when it deletes every other one; both go
 * through cloudMusicLock. The two other getters return null. Dispose closes the connection, and
 * the cleared field makes later reads return empty and ends the cleanup loop.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Threading.Tasks;
using Calabash.Common;
using bgm.Abstract;

namespace bgm.Service
{
    [Calabash.Common.Inject(Calabash.Common.LifetimeType.Singleton)]
    public class SongProvider : ISongProvider, IDisposable
    {
        private readonly ILogger logger;
        /// <summary>
        /// Null when the database file is missing, in which case every read returns an empty
        /// string.
        /// </summary>
        private SQLiteConnection cloudMusicConn;
        /// <summary>
        /// Id of the last track read; the cleanup keeps only this row.
        /// </summary>
        private string cloudMusicSongId;
        // The cleanup task and GetLatestCloudSong share the connection, one at a time.
        private readonly object cloudMusicLock = new object();

        public SongProvider(ILoggerProvider loggerProvider, Calabash.Common.IMessageBus messageBus)
        {
            this.logger = loggerProvider.GetLogger("BGM.SongProvider");
            Init();
            ClearCloudMusicHistory();
        }

        private void Init()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Netease\CloudMusic\Library\webdb.dat");
            // Without the file nothing is opened, and the cleanup task ends at its first check.
            if (!File.Exists(path))
            {
                logger.Debug(path + " don't exists!");
                return;
            }
            try
            {
                cloudMusicConn = new SQLiteConnection("data source=" + path);
                cloudMusicConn.Open();
            }
            catch (Exception ex)
            {
                logger.Error("Init Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Every 30 minutes, after a 10 s start delay, deletes every history row except the last
        /// track read by GetLatestCloudSong. Nothing is deleted until a track id has been recorded.
        /// The loop ends once Dispose has cleared the connection.
        /// </summary>
        private void ClearCloudMusicHistory()
        {
            Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                // The null check runs only when the loop wakes, so after Dispose the task can stay
                // asleep for up to 30 minutes before ending.
                while (cloudMusicConn != null)
                {
                    if (!string.IsNullOrEmpty(cloudMusicSongId))
                    {
                        try
                        {
                            lock (cloudMusicLock)
                            using (SQLiteCommand sQLiteCommand = new SQLiteCommand("delete from historyTracks where id <> @id", cloudMusicConn))
                            {
                                sQLiteCommand.Parameters.AddWithValue("@id", cloudMusicSongId);
                                int deletedCount = sQLiteCommand.ExecuteNonQuery();
                                logger.Debug($"Clear CloudMusic History {deletedCount} Rows");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Clear CloudMusic History Exception:" + ex.Message);
                        }
                    }
                    System.Threading.Thread.Sleep(TimeSpan.FromMinutes(30));
                }
            });
        }

        public string GetLatestCloudSong()
        {
            string song = string.Empty;
            if (cloudMusicConn == null)
            {
                return song;
            }
            try
            {
                // Columns are read by position: 0 as a 64-bit play time, 1 as the id and 2 as the
                // song text. The query therefore depends on the table's column order.
                lock (cloudMusicLock)
                using (SQLiteCommand sQLiteCommand = new SQLiteCommand("select * from historyTracks order by playtime desc limit 1", cloudMusicConn))
                using (SQLiteDataReader reader = sQLiteCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long playTime = reader.GetInt64(0);
                        cloudMusicSongId = reader.GetString(1);
                        song = reader.GetString(2);
                    }
                    // An empty string means there is no connection or no rows; null is returned
                    // only after an error.
                    return song;
                }
            }
            catch (Exception ex)
            {
                logger.Error("GetLatestCloudSong Exception:" + ex.Message);
                return null;
            }
        }

        public string GetLatestKugouSong()
        {
            return null;
        }

        public string GetLatestQQSong()
        {
            return null;
        }

        public void Dispose()
        {
            try
            {
                // Taking the lock keeps the connection from closing while a query or delete is
                // running.
                lock (cloudMusicLock)
                if (cloudMusicConn != null)
                {
                    cloudMusicConn.Close();
                    cloudMusicConn.Dispose();
                    cloudMusicConn = null;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Dispose Exception:" + ex.Message);
            }
        }
    }
}
