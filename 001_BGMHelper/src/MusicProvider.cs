/*
 * Connects two named memory-mapped files, which are opened rather than created, to a lyric reader.
 * GetProcessInfo reads a '#'-separated record of player name, song title, pid and bitness from
 * PLATFORM_PROCESS_INFO. UpdateMusicInfo picks a BGMProtocol subclass by player name and asks it
 * for the current lyric line. SetMusicInfo writes the result to PLATFORM_MUSIC_INFO as
 * "title#lyric#translation#time" or as a bare download link. The reader is kept between rounds, so
 * its cached address and lyric survive.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Timers;

namespace BGMHelper
{
    public partial class MusicProvider
    {
        /// <summary>
        /// Each mapping stays null when its open fails, and every step that needs it then returns
        /// at once.
        /// </summary>
        MemoryMappedFile processMemory = null;
        MemoryMappedFile musicMemory = null;
        readonly string PLATFORM_PROCESS_INFO = "PLATFORM_PROCESS_INFO";
        readonly string PLATFORM_MUSIC_INFO = "PLATFORM_MUSIC_INFO";

        int processId = 0;
        int parentProcessId = 0;
        string platformName = "";
        string platformTitle = "";
        /// <summary>
        /// This holds "x86" or "x64" from the record and is compared with this build's bitness.
        /// </summary>
        string processBit = "";//进程位数

        Tools tools = Tools.Instance();
        BGMProtocol bgm = null;

        public MusicProvider()
        {
            // Both mappings must already exist when the provider is built. A failed open is logged
            // and leaves the field null.
            OpenMemory();
        }

        /// <summary>
        /// 打开共享内存
        /// </summary>
        private void OpenMemory()
        {
            try
            {
                processMemory = MemoryMappedFile.OpenExisting(PLATFORM_PROCESS_INFO);
                musicMemory = MemoryMappedFile.OpenExisting(PLATFORM_MUSIC_INFO);
            }
            catch (Exception e)
            {
                tools.Debug("MusicProvider Open Memory Exception:" + e.Message);
            }
        }

        /// <summary>
        /// 获取进程信息
        /// </summary>
        /// <returns></returns>
        private void GetProcessInfo()
        {
            if (processMemory == null)
            {
                return;
            }

            try
            {
                using (var stream = processMemory.CreateViewAccessor())
                {
                    // The record is UTF-8 text in the first 1024 bytes, padded with zero bytes,
                    // which TrimEnd removes.
                    byte[] originalReceiveData = new byte[1024];
                    stream.ReadArray(0, originalReceiveData, 0, originalReceiveData.Length);
                    string message = Encoding.UTF8.GetString(originalReceiveData).TrimEnd('\0');
                    // An empty record clears all four fields, so UpdateMusicInfo skips the round.
                    if (String.IsNullOrEmpty(message))
                    {
                        platformName = "";
                        platformTitle = "";
                        processId = 0;
                        processBit = "";
                        return;
                    }

                    //格式化接收的过来歌曲数据
                    string[] messageParts = message.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                    // RemoveEmptyEntries drops empty fields, so an empty title shifts the rest
                    // left. For example, "name##1234#x64" yields 3 parts and is rejected.
                    if (messageParts == null || messageParts.Length < 4)
                    {
                        platformName = "";
                        platformTitle = "";
                        processId = 0;
                        processBit = "";
                        return;
                    }

                    platformName = messageParts[0];
                    platformTitle = messageParts[1];
                    // A part 2 that is not a number sets processId to 0, and UpdateMusicInfo then
                    // skips the round.
                    int.TryParse(messageParts[2], out processId);
                    processBit = messageParts[3];
                }
            }
            catch (Exception e)
            {
                tools.Debug("MusicProvider Get Process Info Exception:" + e.Message);
            }
        }

        /// <summary>
        /// 更新音乐信息
        /// </summary>
        private void UpdateMusicInfo()
        {
            if (musicMemory == null)
            {
                return;
            }

            //判断位数(不一致不处理)
            string platformBit = (IntPtr.Size == 4) ? "x86" : "x64";
            // Only a player of the same bitness is read. On a mismatch the music memory is left
            // untouched.
            if (platformBit != processBit)
            {
                return;
            }

            // processId is also 0 when the pid text failed to parse.
            if (String.IsNullOrEmpty(platformName) ||
                String.IsNullOrEmpty(platformTitle) ||
                processId == 0)
            {
                return;
            }

            //获取唯一的一个对象
            switch (platformName)
            {
                case ("酷狗音乐"):
                    // A reader is replaced only when its type changes, so the same player keeps
                    // its caches across rounds. A name that matches no case leaves bgm as it was.
                    if (bgm == null || (bgm is KugouMusic) == false)
                    {
                        bgm = new KugouMusic();
                    }
                    break;
                case ("网易云音乐"):
                    if (bgm == null || (bgm is CloudMusic) == false)
                    {
                        bgm = new CloudMusic();
                    }
                    break;
                case ("QQ音乐"):
                    if (bgm == null || (bgm is QQMusic) == false)
                    {
                        bgm = new QQMusic();
                    }
                    break;
                case ("酷我音乐"):
                    if (bgm == null || (bgm is KuwoMusic) == false)
                    {
                        bgm = new KuwoMusic();
                    }
                    break;
                case ("喜马拉雅"):
                    if (bgm == null || (bgm is XimalayaPlayer) == false)
                    {
                        bgm = new XimalayaPlayer();
                    }
                    break;
                case ("全民K歌"):
                    if (bgm == null || (bgm is QuanminPlayer) == false)
                    {
                        bgm = new QuanminPlayer();
                    }
                    break;
                case ("foobar2000"):
                    if (bgm == null || (bgm is FoobarPlayer) == false)
                    {
                        bgm = new FoobarPlayer();
                    }
                    break;
            }

            if (bgm != null)
            {
                // These are passed every round. For a LyricPlayer, a changed pid drops its scan,
                // and with it the cached address.
                bgm.SetProcess(processId);
                bgm.SetMusicTitle(platformTitle);

                // Each round starts from empty values, and the reader fills only what it knows.
                string transLyric = "";
                double max = 0;
                double now = 0;
                string downloadLink = "";
                string lyric = bgm.GetLyricNow(ref transLyric, ref max, ref now, ref downloadLink);
                if (String.IsNullOrEmpty(lyric))
                {
                    // Empty values become a space, so no field of the '#'-joined record is empty.
                    lyric = " ";
                }
                if (String.IsNullOrEmpty(transLyric))
                {
                    transLyric = " ";
                }

                string time = tools.GetFormatTime(max, now);
                if (String.IsNullOrEmpty(time))
                {
                    time = " ";
                }

                //默认格式
                string musicInfo = (platformTitle + "#" + lyric + "#" + transLyric + "#" + time);
                //仅音乐下载链接
                if (!String.IsNullOrEmpty(downloadLink))
                {
                    // A download link replaces the whole record. GetAddress sets it when the
                    // running player version cannot be read.
                    musicInfo = downloadLink;
                }

                SetMusicInfo(musicInfo);
            }
        }

        /// <summary>
        /// 设置音乐信息
        /// </summary>
        /// <param name="content"></param>
        private void SetMusicInfo(string content)
        {
            if (musicMemory == null)
            {
                return;
            }

            try
            {
                using var stream = musicMemory.CreateViewAccessor();
                byte[] music_data_clean = new byte[1024];
                // The first 1024 bytes are zeroed before writing, so a shorter record does not
                // keep the tail of a longer one. For example, a 25-byte record after a 40-byte one
                // would otherwise leave bytes 25 to 39 behind.
                stream.WriteArray(0, music_data_clean, 0, music_data_clean.Length);

                var sendBytes = Encoding.UTF8.GetBytes(content);
                // Content longer than the view makes WriteArray throw. That is logged, and the
                // area is left zeroed.
                stream.WriteArray(0, sendBytes, 0, sendBytes.Length);
            }
            catch (Exception e)
            {
                tools.Debug("MusicProvider Set Music Info Exception:" + e.Message);
            }
        }
    }
}
