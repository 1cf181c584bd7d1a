/*
 * Runs the helper's main loop: every 500 ms it reads the player record and writes the current
 * lyric back. Any exception is logged, so one bad round does not stop the loop. When a parent id
 * is given, a background task checks every 3 s that the parent still runs. If the parent is gone,
 * the task disposes the shared memory and Tools and kills this process. Start loops without end.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BGMHelper
{
    public partial class MusicProvider
    {
        public void Start(int parent_process_id)
        {
            tools.Debug("MusicProvider Start");
            parentProcessId = parent_process_id;
            // The watcher is started before the loop because the loop does not return.
            CheckParent();

            while (true)
            {
                try
                {
                    GetProcessInfo();//获取用户影响的数据
                    UpdateMusicInfo();//把数据转换成歌曲数据
                }
                catch (Exception e)
                {
                    tools.Debug("MusicProvider Loop Exception:" + e.Message);
                }

                Thread.Sleep(500);//500ms获取一次，降低cpu占用
            }
        }

        /// <summary>
        /// 检查父进程
        /// </summary>
        private void CheckParent()
        {
            // 0 means no parent was given, so nothing is watched and the helper keeps running
            // until something else ends it.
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
                        bool isexist = false;

                        // The whole process list is searched instead of looking up the id, because
                        // GetProcessById throws once the parent is gone.
                        Process[] ProcessList = Process.GetProcesses();
                        foreach (Process process in ProcessList)
                        {
                            if (process.Id == parentProcessId)
                            {
                                isexist = true;
                                break;
                            }
                        }

                        //父进程不存在
                        if (!isexist)
                        {
                            tools.Debug("bgm-helper.exe未检测到父进程，自动关闭");
                            if (processMemory != null)
                            {
                                processMemory.Dispose();
                                processMemory = null;
                            }
                            if (musicMemory != null)
                            {
                                musicMemory.Dispose();
                                musicMemory = null;
                            }
                            if (tools != null)
                            {
                                tools.Dispose();
                                tools = null;
                            }

                            // Kill ends the whole process, including the Start loop on the main
                            // thread.
                            Process.GetCurrentProcess().Kill();
                        }
                    }
                    catch { }
                    // A check that throws is ignored and tried again after 3 s.
                    Thread.Sleep(3000);
                }
            });

        }

    }
}
