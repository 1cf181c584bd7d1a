/*
 * Backs the main window: the constructor builds the commands, subscribes to music-info events and
 * to CurrentMusicInfo messages, and loads the saved option selections from appConfig. Each of the
 * four option lists pairs stored integers with display text. A Current* setter writes the chosen
 * Value straight back to appConfig, and LoadLocalConfig maps stored values back to list entries.
 * Text properties such as SongInfo, VersionName and QQGroup have no notifying setter, so they are
 * announced with TriggerPropertyChanged, mostly through the application dispatcher. The window
 * reference arrives through OwnerWindow and is used by the drag, minimize and close commands. The
 * restart command stops processes by name and relaunches an external player from its install
 * directory.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Calabash.Util.Win32;
using bgm.Abstract;
using bgm.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace bgm.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(Calabash.UI.Common.IViewModel), "bgm.main", null)]
    public class Main : Calabash.UI.ViewModel, IMainWindow
    {
        /// <summary>
        /// These creation flags are combined in OnRestartClick: the launched process becomes the
        /// root of a new process group and does not attach to this process's console.
        /// </summary>
        private const uint CREATE_NEW_PROCESS_GROUP = 0x00000200;
        private const uint DETACHED_PROCESS = 0x00000008;

        private readonly ILogger logger;
        private readonly IAppConfig appConfig;
        private readonly IBgmShowService showService;
        private readonly IMessageBus messageBus;
        private readonly IMessageHelper messageHelper;
        private readonly IMusicCore musicCore;

        /// <summary>
        /// These hold the selections matched from the lists below, by LoadLocalConfig or through
        /// the Current* setters. FirstOrDefault leaves a field null when its stored config value
        /// matches no entry.
        /// </summary>
        private CheckMode currentTranslationMode;
        private CheckMode currentProgressMode;
        private CheckMode currentPlatformMode;
        private CheckMode currentTipMode;

        /// <summary>
        /// It is only ever 0 or 1: OnCaptureClick flips it and CaptureMode exposes it.
        /// </summary>
        private int captureMode = 0;

        /// <summary>
        /// SetLastError lets OnRestartClick read the failure code with Marshal.GetLastWin32Error
        /// after a failed launch.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateProcess", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32", EntryPoint = "GetWindowThreadProcessId")]
        private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);

        /// <summary>
        /// It is called once, in the constructor, to decide ShowAdminTip.
        /// </summary>
        [DllImport("Shell32.dll", EntryPoint = "IsUserAnAdmin")]
        private static extern bool IsUserAnAdmin();

        /// <summary>
        /// Value is what gets stored in appConfig.TranslationMode. OnCheckCurrentMusic appends the
        /// translation for both nonzero values, 1 and 2.
        /// </summary>
        private List<CheckMode> translationModeList = new List<CheckMode>() {
            new CheckMode() { Value = 0, Content = "不显示" },
            new CheckMode() { Value = 1, Content = "紧跟歌词显示" },
            new CheckMode() { Value = 2, Content = "换行显示" },
        };
        /// <summary>
        /// Value 1 makes OnCheckCurrentMusic append the progress text; 0 leaves it out.
        /// </summary>
        private List<CheckMode> progressModeList = new List<CheckMode>() {
            new CheckMode() { Value = 0, Content = "不显示" },
            new CheckMode() { Value = 1, Content = "显示" },
        };
        /// <summary>
        /// Values are neither unique nor ordered: 0 appears on the first and last entries, and 6
        /// follows 7 and 8. Because LoadLocalConfig uses FirstOrDefault, a stored 0 always selects
        /// the first entry, never the last.
        /// </summary>
        private List<CheckMode> platformModeList = new List<CheckMode>() {
            new CheckMode() { Value = 0, Content = "智能识别" },
            new CheckMode() { Value = 1, Content = "网易云音乐" },
            new CheckMode() { Value = 2, Content = "QQ音乐" },
            new CheckMode() { Value = 3, Content = "酷狗音乐" },
            new CheckMode() { Value = 4, Content = "酷我音乐" },
            new CheckMode() { Value = 5, Content = "喜马拉雅" },
            new CheckMode() { Value = 7, Content = "全民K歌" },
            new CheckMode() { Value = 8, Content = "汽水音乐" },
            new CheckMode() { Value = 6, Content = "foobar2000" },
            new CheckMode() { Value = 0, Content = "其它" },
        };
        /// <summary>
        /// Values run opposite to list order: the first entry carries 1 and the second carries 0.
        /// That Value is what gets written to appConfig.TipMode.
        /// </summary>
        private List<CheckMode> tipModeList = new List<CheckMode>() {
            new CheckMode() { Value = 1, Content = "不显示" },
            new CheckMode() { Value = 0, Content = "显示" },
        };

        /// <summary>
        /// This is the status text behind SongInfo. The initial prompt stays until
        /// OnCheckCurrentMusic handles the first CurrentMusicInfo message.
        /// </summary>
        private string songInfo = "点击检测按钮，进行检测";

        /// <summary>
        /// It is assigned through OwnerWindow. OnMinClick and OnCloseClick dereference it directly,
        /// while the drag handler tolerates null.
        /// </summary>
        private Window window;
        /// <summary>
        /// This is the last platform reported by MusicInfoChanged. Because it starts empty, the
        /// first non-empty platform counts as a change.
        /// </summary>
        private string currentPlatform = "";

        /// <summary>
        /// The constructor wires up, in order: commands, event and message subscriptions, version
        /// and app info, the admin flag, and the saved selections.
        /// </summary>
        public Main(ILoggerProvider loggerProvider, IAppConfig appConfig, IBgmShowService showService, IMessageBus messageBus, IMessageHelper messageHelper, IVersionProvider versionProvider, IMusicCore musicCore)
        {
            logger = loggerProvider.GetLogger("BGM.Main");
            this.appConfig = appConfig;
            this.showService = showService;
            this.messageBus = messageBus;
            this.musicCore = musicCore;
            this.messageHelper = messageHelper;
            this.TitleBarDrag = new CalabashCommand(OnTitleBarDrag);
            this.MinClick = new CalabashCommand(OnMinClick);
            this.CloseClick = new CalabashCommand(OnCloseClick);
            this.QQClick = new CalabashCommand(OnQQClick);
            this.HelpClick = new CalabashCommand(OnHelpClick);
            this.SupportClick = new CalabashCommand(OnSupportClick);
            this.SkinClick = new CalabashCommand(OnSkinClick);
            this.CaptureClick = new CalabashCommand(OnCaptureClick);
            this.CheckClick = new CalabashCommand(OnCheckClick);
            this.RestoreClick = new CalabashCommand(OnRestoreClick);
            this.RestartClick = new CalabashCommand(OnRestartClick);

            // Platform changes from the music core drive ShowRestartTip, and CurrentMusicInfo
            // messages from the bus rebuild SongInfo.
            this.musicCore.MusicInfoChanged += OnMusicInfoChanged;
            this.messageBus.Subscre<CurrentMusicInfo>(OnCheckCurrentMusic, 9999);
            UpdateVersionInfo(versionProvider.CoreFileVersion);

            // This covers both orders: if config is already loaded, the QQ group text is filled
            // now, and the Ready handler fills it if loading finishes later.
            if (this.appConfig.IsReady)
            {
                UpdateAppInfo();
            }
            this.appConfig.Ready += (o, e) =>
            {
                UpdateAppInfo();
            };

            // ShowAdminTip is true when the process lacks administrator rights. It is set only
            // here and is never re-announced.
            bool isAdmin = Main.IsUserAnAdmin();
            string strIsAdmin = isAdmin ? "IS" : "is NOT";
            this.logger.Debug("Current process " + strIsAdmin + " admin");
            this.ShowAdminTip = !isAdmin;

            LoadLocalConfig();
        }
        /// <summary>
        /// The handler acts only when the reported platform differs from the last one, so repeated
        /// events for the same platform raise nothing. For example, going from empty to a platform
        /// P sets the flag from P, and a second event with P is ignored. ShowRestartTip becomes
        /// true only for the single platform name compared below, and the change is announced on
        /// the dispatcher.
        /// </summary>
        private void OnMusicInfoChanged(object sender, MusicInfoChagedArgs args)
        {
            bool trigger = false;
            if (currentPlatform != args.Platform)
            {
                currentPlatform = args.Platform;
                trigger = true;
            }
            if (trigger)
            {
                this.ShowRestartTip = currentPlatform == "汽水音乐";
                Application.Current.Dispatcher.Invoke(() =>
                {
                    TriggerPropertyChanged("ShowRestartTip");
                });
            }
        }
        /// <summary>
        /// SongInfo is built in three cases. No player type gives a not-found prompt. A player with
        /// neither title nor lyric gives a player-only notice. Otherwise the title, optional
        /// progress, lyric and optional translation are joined. Example: with title A, progress
        /// [1:00], lyric L, translation T, progress mode 1 and translation mode 2, the text after
        /// the player-type prefix is A[1:00] L T, because progress is appended without a space.
        /// </summary>
        private void OnCheckCurrentMusic(CurrentMusicInfo info)
        {
            if (string.IsNullOrEmpty(info.PlayerType))
            {
                this.songInfo = "未发现播放器，请先打开播放器并播放歌曲";
            }
            else if (string.IsNullOrEmpty(info.Title) && string.IsNullOrEmpty(info.Lyric))
            {
                this.songInfo = "检测到" + info.PlayerType + "，该播放器支持桌面歌词显示，暂不支持歌名或歌词";
            }
            else
            {
                this.songInfo = "检测到" + info.PlayerType + ": " + info.Title;
                if (currentProgressMode.Value == 1)
                {
                    this.songInfo += info.Progress;
                }
                this.songInfo += " " + info.Lyric;
                if (currentTranslationMode.Value != 0)
                {
                    this.songInfo += " " + info.Trans;
                }
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                TriggerPropertyChanged("SongInfo");
            });
        }

        private void UpdateVersionInfo(Version usedVersion)
        {
            try
            {
                var version = new Version(usedVersion.Major, usedVersion.Minor, usedVersion.Build);
                this.VersionName = $"版本号：{version}";
                Application.Current.Dispatcher.Invoke(() =>
                {
                    TriggerPropertyChanged("VersionName");
                });
            }
            catch (Exception ex)
            {
                this.logger.Error("UpdateVersionInfo Exception:" + ex.Message);
            }
        }
        /// <summary>
        /// This prefixes appConfig.QQ with a fixed label. It may run from the constructor or from
        /// the Ready event.
        /// </summary>
        private void UpdateAppInfo()
        {
            QQGroup = "QQ交流群：" + appConfig.QQ;
            Application.Current.Dispatcher.Invoke(() =>
            {
                TriggerPropertyChanged("QQGroup");
            });
        }
        /// <summary>
        /// Each stored integer maps to the first list entry with that Value; for example, a stored
        /// PlatformMode of 6 selects the entry listed after the 7 and 8 ones. The method only
        /// assigns fields and raises no change notification, so callers that need the UI refreshed,
        /// such as OnRestoreClick, trigger it themselves.
        /// </summary>
        private void LoadLocalConfig()
        {
            try
            {
                int translationValue = appConfig.TranslationMode;
                this.currentTranslationMode = translationModeList.FirstOrDefault(x => x.Value == translationValue);
                int progressValue = appConfig.ProgressMode;
                this.currentProgressMode = progressModeList.FirstOrDefault(x => x.Value == progressValue);
                int platformValue = appConfig.PlatformMode;
                this.currentPlatformMode = platformModeList.FirstOrDefault(x => x.Value == platformValue);
                int tipValue = appConfig.TipMode;
                this.currentTipMode = tipModeList.FirstOrDefault(x => x.Value == tipValue);
            }
            catch (System.Exception ex)
            {
                logger.Error("LoadLocalConfig Exception：" + ex.Message);
            }
        }
        private void ShowMessage(string content)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.messageHelper.ShowMessage(window, content, "提示");
            });
        }

        /// <summary>
        /// DragMove throws when the left mouse button is not down, so any failure here is
        /// swallowed.
        /// </summary>
        private void OnTitleBarDrag(object obj)
        {
            try
            {
                window?.DragMove();
            }
            catch { }
        }
        private void OnMinClick(object obj)
        {
            this.window.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// The window is hidden rather than closed, so the Window object survives and can be shown
        /// again. MainWindowClose is published on a thread-pool task so the click returns without
        /// waiting for subscribers.
        /// </summary>
        private void OnCloseClick(object obj)
        {
            this.window.Hide();
            
            Task.Run(() =>
            {
                this.messageBus.Publish(new MainWindowClose());
            });
        }
        private void OnQQClick(object obj)
        {
            this.OpenUrl(appConfig.QQLink);
        }
        private void OnHelpClick(object obj)
        {
            this.OpenUrl(appConfig.HelpUrl);
        }
        private void OnSupportClick(object obj)
        {
            this.OpenUrl(appConfig.SupportUrl);
        }
        private void OnSkinClick(object obj)
        {
            this.OpenUrl(appConfig.SkinUrl);
        }
        /// <summary>
        /// Null or empty links are ignored; otherwise the shell opens the address with its default
        /// handler.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            Win32Helper.ShellExecute(IntPtr.Zero, "open", url, null, null, ShowCommands.SW_SHOWNORMAL);
        }
        /// <summary>
        /// The modulo cycles the value 0, 1, 0. The change is announced directly, without the
        /// dispatcher.
        /// </summary>
        private void OnCaptureClick(object obj)
        {
            this.captureMode = (this.captureMode + 1) % 2;
            this.TriggerPropertyChanged("CaptureMode");
        }
        /// <summary>
        /// This only asks the music core to check. SongInfo changes when a CurrentMusicInfo message
        /// reaches OnCheckCurrentMusic.
        /// </summary>
        private void OnCheckClick(object obj)
        {
            this.musicCore.CheckCurrentMusic();
        }

        /// <summary>
        /// Config is reset and reread into the selection fields, then all four Current* properties
        /// are announced so bound selectors show the restored values. The fields are set directly,
        /// so the setters do not write back to appConfig.
        /// </summary>
        private void OnRestoreClick(object obj)
        {
            this.appConfig.RestoreConfig();
            this.LoadLocalConfig();
            this.TriggerPropertyChanged("CurrentTranslation");
            this.TriggerPropertyChanged("CurrentProgress");
            this.TriggerPropertyChanged("CurrentPlatform");
            this.TriggerPropertyChanged("CurrentTip");
        }
        /// <summary>
        /// Every running process with the player's name is stopped. After a wait, the install
        /// directory is read from a registry subkey under HKEY_CURRENT_USER\SOFTWARE and the
        /// launcher there is started. Any exception, such as one from Kill, a missing InstallDir
        /// value or a missing SOFTWARE key, ends in the outer catch, which logs it and skips the
        /// launch.
        /// </summary>
        private void OnRestartClick(object obj)
        {
            try
            {
                // GetProcessesByName returns an empty array when nothing matches, and the loop
                // then does nothing.
                Process[] processes = Process.GetProcessesByName("SodaMusic");
                if (processes != null && processes.Length > 0)
                {
                    foreach (var process in processes)
                    {
                        process.Kill();
                    }
                }
                // This gives the killed processes 500 ms to exit before the launcher is started.
                System.Threading.Thread.Sleep(500);

                using var softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE");
                using var byteDanceKey = softwareKey.OpenSubKey("ByteDance");
                // Each missing key level is logged separately, and in either case nothing is
                // launched.
                if (byteDanceKey != null)
                {
                    using var sodaMusicKey = byteDanceKey.OpenSubKey("Soda Music");
                    if (sodaMusicKey != null)
                    {
                        var location = sodaMusicKey.GetValue("InstallDir") as string;
                        logger.Debug("SodaMusic Launch Directory:" + location);

                        string strLauncherName = "SodaMusicLauncher.exe";
                        // A null InstallDir makes Path.Combine throw, which lands in the outer
                        // catch.
                        string strLauncherFilePath = Path.Combine(location, strLauncherName);
                        logger.Debug("SodaMusic Launch File:" + strLauncherFilePath);

                        // If the launcher file is absent, nothing is started and nothing is logged
                        // beyond the path above.
                        if (File.Exists(strLauncherFilePath))
                        {
                            // The path is quoted so spaces in the install directory do not split
                            // it, and --disable-gpu is passed to the launcher.
                            var command = "\"" + strLauncherFilePath + "\" --disable-gpu";
                            logger.Debug("CreateProcess CommandLine:" + command);
                            var sInfo = new STARTUPINFO();
                            // CreateProcess requires cb to hold the structure size; all other
                            // fields stay zero or null.
                            sInfo.cb = (uint)Marshal.SizeOf(sInfo);
                            PROCESS_INFORMATION pInfo = new PROCESS_INFORMATION();
                            // No handles are inherited. The working directory is set to the
                            // install directory so the launcher resolves its files from there. The
                            // returned handles in pInfo are not used, so they are closed.
                            if (!CreateProcess(null, command, IntPtr.Zero, IntPtr.Zero, false, CREATE_NEW_PROCESS_GROUP | DETACHED_PROCESS, IntPtr.Zero, location, ref sInfo, out pInfo))
                            {
                                try
                                {
                                    // This must be read before any other call that could reset the
                                    // thread's last error. It is available because the import sets
                                    // SetLastError.
                                    int nCode = Marshal.GetLastWin32Error();
                                    var message = new System.ComponentModel.Win32Exception(nCode).Message;
                                    logger.Debug(string.Format("CreateProcess Error Code:{0}, Error Message:{1}", nCode, message));
                                }
                                catch (Exception ex2)
                                {
                                    logger.Error("CreateProcess GetLastWin32Error Exception:" + ex2.Message);
                                }
                            }
                            else
                            {
                                CloseHandle(pInfo.hProcess);
                                CloseHandle(pInfo.hThread);
                            }
                        }
                    }
                    else
                    {
                        logger.Debug("Regedit HKEY_CURRENT_USER\\SOFTWARE\\ByteDance\\Soda Music Don't Exists!");
                    }
                }
                else
                {
                    logger.Debug("Regedit HKEY_CURRENT_USER\\SOFTWARE\\ByteDance Don't Exists!");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Restart SodaMusic Exception:" + ex.Message + "-" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The property is write-only, and the view must assign it before the minimize or close
        /// commands run.
        /// </summary>
        public Window OwnerWindow
        {
            set
            {
                window = value;
            }
        }

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }

        [Obfuscation(Exclude = true)]
        public ICommand MinClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand QQClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand HelpClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand SupportClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand SkinClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand CaptureClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand CheckClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand RestoreClick { get; }

        [Obfuscation(Exclude = true)]
        public ICommand RestartClick { get; }

        /// <summary>
        /// It is read-only to the view and changes only through OnCaptureClick.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public int CaptureMode
        {
            get
            {
                return captureMode;
            }
        }

        [Obfuscation(Exclude = true)]
        public string SongInfo
        {
            get
            {
                return songInfo;
            }
        }

        /// <summary>
        /// The four list properties expose the lists as ICheckMode. Nothing in this class changes
        /// the lists after construction.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public IEnumerable<ICheckMode> TranslationModeList
        {
            get
            {
                return translationModeList;
            }
        }

        [Obfuscation(Exclude = true)]
        public IEnumerable<ICheckMode> ProgressModeList
        {
            get
            {
                return progressModeList;
            }
        }

        [Obfuscation(Exclude = true)]
        public IEnumerable<ICheckMode> PlatformModeList
        {
            get
            {
                return platformModeList;
            }
        }

        [Obfuscation(Exclude = true)]
        public IEnumerable<ICheckMode> TipModeList
        {
            get
            {
                return tipModeList;
            }
        }

        /// <summary>
        /// Each Current* setter stores the selection and immediately writes its Value to the
        /// matching appConfig property. The setter itself raises no change notification.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public CheckMode CurrentTranslation
        {
            get
            {
                return currentTranslationMode;
            }
            set
            {
                currentTranslationMode = value;
                appConfig.TranslationMode = value.Value;
            }
        }

        [Obfuscation(Exclude = true)]
        public CheckMode CurrentProgress
        {
            get
            {
                return currentProgressMode;
            }
            set
            {
                currentProgressMode = value;
                appConfig.ProgressMode = value.Value;
            }
        }

        [Obfuscation(Exclude = true)]
        public CheckMode CurrentPlatform
        {
            get
            {
                return currentPlatformMode;
            }
            set
            {
                currentPlatformMode = value;
                appConfig.PlatformMode = value.Value;
            }
        }

        [Obfuscation(Exclude = true)]
        public CheckMode CurrentTip
        {
            get
            {
                return currentTipMode;
            }
            set
            {
                currentTipMode = value;
                appConfig.TipMode = value.Value;
            }
        }

        /// <summary>
        /// VersionName, QQGroup and ShowRestartTip are set only inside this class and are announced
        /// afterwards by name through TriggerPropertyChanged.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public string VersionName { get; private set; }

        [Obfuscation(Exclude = true)]
        public string QQGroup { get; private set; }

        [Obfuscation(Exclude = true)]
        public bool ShowRestartTip { get; private set; }

        [Obfuscation(Exclude = true)]
        public bool ShowAdminTip { get; private set; }

        /// <summary>
        /// This receives the handles and IDs from CreateProcess. Field order follows the Win32
        /// structure, and C# structs default to sequential layout.
        /// </summary>
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// The Unicode CharSet matches the Unicode CreateProcess entry point, so the string fields
        /// marshal as UTF-16 pointers. Field order must follow the Win32 layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }
    }
}
