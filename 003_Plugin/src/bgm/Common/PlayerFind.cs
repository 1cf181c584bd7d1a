using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace bgm.Common
{
    /// <summary>
    /// Finds the running player by its process and its main window.
    /// </summary>
    public class PlayerFind
    {
        private static readonly Lazy<PlayerFind> instance = new Lazy<PlayerFind>(() => new PlayerFind());
        public static PlayerFind Instance => instance.Value;

        /// <summary>
        /// Player type (the names of 001's MusicProvider) and its process name, in the order they are
        /// looked for.
        /// </summary>
        private static readonly string[,] players = {
            { "网易云音乐", "cloudmusic" },
            { "QQ音乐", "QQMusic" },
            { "酷狗音乐", "KuGou" },
            { "酷我音乐", "kwmusic" },
            { "喜马拉雅", "ximalaya" },
            { "全民K歌", "QMKG" },
            { "foobar2000", "foobar2000" },
            { "汽水音乐", "SodaMusic" },
        };

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        private PlayerFind()
        {
        }

        /// <summary>
        /// The one player type to look for; empty looks for all of them.
        /// </summary>
        public string Platform { get; set; } = "";

        /// <summary>
        /// The first player type that has a running process, with its processes.
        /// </summary>
        private (string type, Process[] processes) Find()
        {
            for (int i = 0; i < players.GetLength(0); i++)
            {
                if (!string.IsNullOrEmpty(Platform) && Platform != players[i, 0])
                {
                    continue;
                }
                var processes = Process.GetProcessesByName(players[i, 1]);
                if (processes.Length > 0)
                {
                    return (players[i, 0], processes);
                }
            }
            return ("", new Process[0]);
        }

        public string GetMusicType()
        {
            return Find().type;
        }

        /// <summary>
        /// The player's main window; a player runs several processes and only one of them owns it.
        /// </summary>
        public IntPtr FindHander()
        {
            return Find().processes.Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
        }

        public string FindTitle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return "";
            }
            var text = new StringBuilder(GetWindowTextLength(hwnd) + 1);
            GetWindowText(hwnd, text, text.Capacity);
            return text.ToString();
        }

        public string FindTitle()
        {
            return FindTitle(FindHander());
        }
    }
}
