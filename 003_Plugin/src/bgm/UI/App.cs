/*
 * Hosts the background-music plugin's WPF application: the constructor reads command-line
 * arguments and starts watchers, and OnStartup loads shared resources, subscribes to bus messages
 * and starts component initialization. Progress from the component manager drives the startup
 * controller until a completion or error message arrives. Completion creates the notify icon, and
 * an error aborts and shuts down. The main window is created lazily by ShowMainWindow. Shutdown
 * can come from an explicit call, from the host process or its named exit event disappearing, or
 * from failed initialization, and each path releases the playback services through BeforeExit.
 */
using bgm.Abstract;
using bgm.Common;
using Calabash.Common;
using Calabash.Common.Messages;
using Calabash.UI;
using Calabash.UI.Common;
using Calabash.Util.Win32;
using Plugin.ChangelogViewer;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace bgm.UI
{
    [Inject(LifetimeType.Singleton)]
    class App : Application, ICalabashApplication
    {
        /// <summary>
        /// Named "BGM.App" in the constructor; used for all diagnostics in this class, including
        /// the output of the background watcher tasks.
        /// </summary>
        readonly ILogger logger;
        readonly ICalabashServiceProvider serviceProvider;
        public ICalabashServiceProvider ServiceProvider { get { return serviceProvider; } }
        readonly IComponentManger componetManger;
        readonly IMessageBus messageBus;
        readonly IStartupController startupController;
        readonly ICalabashModule module;
        readonly IAppConfig appConfig;
        readonly IBgmShowService showService;
        readonly IPositionProvider positionProvider;
        readonly ISongProvider songProvider;
        readonly IBgmHelper bgmHelper;
        readonly ICaptureService captureService;
        readonly IApplicationHostConfigure hostConfigure;
        readonly IMessageHelper messageHelper;

        public App(ICalabashServiceProvider serviceProvider, ILoggerProvider loggerProvider, ICalabashModule calabashModule, IComponentManger componentManger,
            IMessageBus messageBus, IAppConfig appConfig, IBgmShowService showService, IPositionProvider positionProvider, ISongProvider songProvider,
            IBgmHelper bgmHelper, ICaptureService captureService, IApplicationHostConfigure hostConfigure, IMessageHelper messageHelper, IAppCommandLineArgs args)
        {
            this.logger = loggerProvider.GetLogger("BGM.App");
            this.messageBus = messageBus;
            this.serviceProvider = serviceProvider;
            // Resolved from the service provider rather than injected; it receives startup text
            // and progress and shows the abort message.
            this.startupController = serviceProvider.GetService<IStartupController>();
            this.componetManger = componentManger;
            this.module = calabashModule;
            this.appConfig = appConfig;
            this.showService = showService;
            this.positionProvider = positionProvider;
            this.songProvider = songProvider;
            this.bgmHelper = bgmHelper;
            this.captureService = captureService;
            this.hostConfigure = hostConfigure;
            this.messageHelper = messageHelper;
            //启动中初始化
            serviceProvider.GetService<IChangelogViewerService>();
            // Runs inside the constructor, so the watchers and any --show_window request start
            // before OnStartup has loaded resources or begun component initialization.
            ReadArgs(args);

            //监听未处理异常
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// 读取命令行参数
        /// </summary>
        private void ReadArgs(IAppCommandLineArgs args)
        {
            try
            {
                // These stay empty when their argument is absent, so the debug line below still
                // prints every field.
                string versionFormat = "";
                string obsProcessId = "";
                string obsExitEventName = "";
                string obsShowWindow = "";
                if (args.TryGetValue("--obs-version", out string version))
                {
                    // The value packs the version into bits: the top 8 bits are major, the next 8
                    // are minor and the low 16 are patch. For example, 452984833 (0x1B000001)
                    // formats as "27.0.1". A non-numeric value throws to the catch below, which
                    // skips all the remaining arguments and WatchEvent.
                    int verInt = int.Parse(version);
                    int verMajor = verInt >> 24;
                    int verMinor = (verInt >> 16) & 0x00ff;
                    int verPatch = (verInt) & 0x0000ffff;
                    versionFormat = string.Format("{0}.{1}.{2}", verMajor, verMinor, verPatch);
                }

                if (args.TryGetValue("--obs-process-id", out obsProcessId))
                {
                    WatchOBSProcess(obsProcessId);
                }
                if (args.TryGetValue("--obs-exit-event-name", out obsExitEventName))
                {
                    WatchOBSEvent(obsExitEventName);
                }
                if (args.TryGetValue("--show_window", out obsShowWindow))
                {
                    ShowMainWindow(bool.Parse(obsShowWindow));
                }
                WatchEvent();
                // Logged only after every watcher has started; an exception above leaves only the
                // error line below.
                logger.Debug("args obs-version:" + version + "(" + versionFormat + ") obs-porcess-id:" + obsProcessId + " obs-exit-event-name:" + obsExitEventName + " show_window:" + obsShowWindow);
            }
            catch (Exception ex)
            {
                logger.Error("ReadArgs Exception：" + ex.Message);
            }
        }

        /// <summary>
        /// Polls the process list every 2 seconds on a pool thread until no process has the given
        /// id. Shutdown then runs on the UI thread. A missing or non-numeric id starts no watcher.
        /// </summary>
        private void WatchOBSProcess(string obsProcessId)
        {
            if (string.IsNullOrEmpty(obsProcessId))
            {
                return;
            }
            int obsPid;
            if (!int.TryParse(obsProcessId, out obsPid))
            {
                return;
            }
            logger.Debug(string.Format("Wait OBS Process:{0}", obsPid));
            Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        var currentProcesses = Process.GetProcesses();
                        var obs = currentProcesses.ToList().Any(x => x.Id == obsPid);
                        if (!obs)
                        {
                            logger.Debug("OBS Shutdown With Process Kill!");

                            this.Dispatcher.Invoke(() =>
                            {
                                BeforeExit();
                                base.Shutdown();
                            });
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("OBS Shutdown With Process Exception:" + ex.Message);
                        this.Dispatcher.Invoke(() =>
                        {
                            BeforeExit();
                            base.Shutdown();
                        });
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Waits for a named event created by another process. Until it exists, opening is retried
        /// every 2 seconds. Once it is signalled, the services are released and the app shuts down
        /// on the UI thread.
        /// </summary>
        private void WatchOBSEvent(string obsExitEventName)
        {
            if (string.IsNullOrEmpty(obsExitEventName))
            {
                return;
            }
            Task.Run(() =>
            {
                EventWaitHandle obsExitEvent = null;
                while (!EventWaitHandle.TryOpenExisting(obsExitEventName, out obsExitEvent))
                {
                    System.Threading.Thread.Sleep(2000);
                }
                obsExitEvent.WaitOne();
                logger.Debug("OBS Shutdown With Event!");

                this.Dispatcher.Invoke(() =>
                {
                    BeforeExit();
                    Shutdown();
                });
            });
        }

        /// <summary>
        /// Listens on an auto-reset event named after the host's mutex name plus ".ShowMainWindow".
        /// Each signal from any process force-shows the main window. The loop never ends, so the
        /// task lives as long as the process.
        /// </summary>
        private void WatchEvent()
        {
            Task.Run(async () =>
            {
                string eventName = hostConfigure.ApplicationMutexName + ".ShowMainWindow";
                EventWaitHandle @event;
                if (!EventWaitHandle.TryOpenExisting(eventName, out @event))
                {
                    @event = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                }
                // Clears any signal left over from before this listener started, so only new
                // signals show the window.
                @event.Reset();
                while (true)
                {
                    @event.WaitOne();
                    // Called from the pool thread; ShowMainWindow marshals the window work onto
                    // the dispatcher itself.
                    ShowMainWindow(true);
                }
            });
        }

        /// <summary>
        /// The condition reduces to isForceShow || !IsConfigured. A non-forced call therefore shows
        /// the window only until IsConfigured is set, which happens on the first show, while forced
        /// calls always show it. An existing window is restored and activated; otherwise
        /// CreateMainWindow builds one.
        /// </summary>
        private void ShowMainWindow(bool isForceShow)
        {
            var isConfigured = appConfig.IsConfigured;
            if (isForceShow || (!isForceShow && !isConfigured))
            {
                appConfig.IsConfigured = true;

                this.Dispatcher.Invoke(() =>
                {
                    if (this.MainWindow != null)
                    {
                        this.MainWindow.WindowState = WindowState.Normal;
                        MainWindow.Visibility = Visibility.Visible;
                        MainWindow.Show();
                        MainWindow.Activate();
                    }
                    else
                    {
                        CreateMainWindow();
                    }
                });
            }
        }

        /// <summary>
        /// Only logs the exception message and stack trace; non-Exception objects are ignored.
        /// </summary>
        void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject != null && e.ExceptionObject is Exception)
            {
                var exception = e.ExceptionObject as Exception;
                this.logger.Error(exception.Message);
                this.logger.Error(exception.StackTrace);
                return;
            }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            // Closing windows does not end the app; it exits only through an explicit Shutdown
            // call, such as from the watchers, the error handler or ICalabashApplication.Shutdown.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            /// 添加资源
            AddResourceDictionary();

            //订阅消息
            messageBus.Subscre<DefaultVersionInfo>(OnDefaultVersionTip, 9999);
            messageBus.Subscre<ShowMainWindow>(OnShowMainWindow, 9999);
            messageBus.Subscre<MainWindowClose>(OnMainWindowClose, 9999);
            messageBus.Subscre<ComponetInitializeError>(OnComponetInitializeError, 9999);
            messageBus.Subscre<ComponetInitializeCompleted>(OnComponetInitializeCompleted, 1);
            // Published after the subscriptions above so handlers registered here can react to
            // later messages.
            messageBus.Publish(new AppStarting());

            //订阅启动消息
            componetManger.OnProgress += OnStatupProgress;
            // Both handlers are attached before Initialize so early progress is not missed; they
            // are detached again on completion or on error.
            componetManger.OnMessage += OnStatupMessage;
            componetManger.Initialize();
        }

        /// <summary>
        ///获取主窗口内的Resource资源
        /// </summary>
        private void AddResourceDictionary()
        {
            // Clears the current application's merged dictionaries, then merges every dictionary
            // from every registered IResourceDictionaryProvider in service order.
            Application.Current.Resources.MergedDictionaries.Clear();
            var parser = new XamlReader();
            var dictionies = serviceProvider.GetServices<IResourceDictionaryProvider>().SelectMany(p => p.Resources).ToList();
            foreach (var dictionary in dictionies)
            {
                this.Resources.MergedDictionaries.Add(dictionary);
            }
        }
        private void OnStatupMessage(string message)
        {
            startupController.Message(message);
        }

        private void OnStatupProgress(int total, int completed)
        {
            // Maps component progress onto 9–99 percent: 0 of 10 gives 9, 5 of 10 gives 54, and 10
            // of 10 gives 99. The fraction is truncated by the int cast.
            var percent = ((double)completed / total * 90) + 9;
            startupController.Process((int)percent);
        }

        private void OnDefaultVersionTip(DefaultVersionInfo message)
        {
            string link = message.DownloadLink;
            this.Dispatcher.Invoke(() =>
            {
                // Runs on the UI thread because it shows a modal question. The download link is
                // opened with the shell "open" verb only when the answer is OK.
                var result = messageHelper.ShowQuestion(null, "当前播放器版本暂时未兼容，是否下载兼容版本？", "提示");
                if (result == MessageBoxResult.OK)
                {
                    Win32Helper.ShellExecute(IntPtr.Zero, "open", link, null, null, ShowCommands.SW_SHOWNORMAL);
                }
            });
        }

        private void OnShowMainWindow(ShowMainWindow message)
        {
            ShowMainWindow(true);
        }

        private void OnMainWindowClose(MainWindowClose closeMessage)
        {

        }

        /// <summary>
        /// Caption for the abort dialog shown when a component fails to initialize.
        /// </summary>
        string AppName = "背景音乐显示插件控制台";
        private void OnComponetInitializeError(ComponetInitializeError msg)
        {
            componetManger.OnProgress -= OnStatupProgress;
            componetManger.OnMessage -= OnStatupMessage;

            // The abort text joins the failing component's name and exception message. Shutdown
            // follows on the UI thread.
            serviceProvider.GetService<IStartupController>().Abort("组件初始化失败！\n组件名称：" + msg.ComponentName + "\n错误信息：" + msg.Error.Message, AppName);
            this.Dispatcher.Invoke(() =>
            {
                this.Shutdown();
            });
        }

        private void OnComponetInitializeCompleted(ComponetInitializeCompleted obj)
        {
            componetManger.OnProgress -= OnStatupProgress;
            componetManger.OnMessage -= OnStatupMessage;
            // The app's visible presence after startup is the notify icon; the main window still
            // waits for ShowMainWindow.
            CreateNotifyIcon();
        }

        private void CreateMainWindow()
        {
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    // On failure the error is logged and MainWindow stays unchanged, so a later
                    // ShowMainWindow call tries again.
                    var window = UIHelper.CreateWindow(module, "main.xaml", "bgm.main");
                    window.Show();
                    window.Activate();
                    this.MainWindow = window;
                }
                catch (Exception ex)
                {
                    logger.Error("CreateMainWindow Exception：" + ex.Message + " - " + ex.StackTrace);
                }
            });
        }
        /// <summary>
        /// Kept so OnExit can dispose it when the created element implements IDisposable.
        /// </summary>
        UIElement notifyIcon;
        private void CreateNotifyIcon()
        {
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    var element = module.CreateUIElement("notifyIcon.xaml");
                    var factory = serviceProvider.GetService<IViewModelFactory>();
                    // The view model comes from the factory under the key "bgm.notifyicon" and is
                    // bound before the element is stored.
                    element.DataContext = factory.Create("bgm.notifyicon");
                    this.notifyIcon = element;
                }
                catch (Exception ex)
                {
                    logger.Error("CreateNotifyIcon Exception：" + ex.Message + " - " + ex.StackTrace);
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Services are released first, then components are shut down, then the icon is
                // disposed. Any exception is logged and stops the remaining steps.
                BeforeExit();
                componetManger.ShutDown();
                //释放通知栏图标
                if (notifyIcon is IDisposable)
                {
                    (notifyIcon as IDisposable).Dispose();
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.Message);
            }
        }
        /// <summary>
        /// Disposes the position, song, helper and capture services in that order, skipping any
        /// that are null. All four share one try, so an exception from one is logged and the rest
        /// are not disposed.
        /// </summary>
        private void BeforeExit()
        {
            try
            {
                if (positionProvider != null)
                {
                    positionProvider.Dispose();
                }
                if (songProvider != null)
                {
                    songProvider.Dispose();
                }
                if (bgmHelper != null)
                {
                    bgmHelper.Dispose();
                }
                if (captureService != null)
                {
                    captureService.Dispose();
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("Before Exit Exception:" + ex.Message);
            }
        }


        /// <summary>
        /// The explicit interface members forward to WPF's Run and Shutdown for callers that hold
        /// only ICalabashApplication.
        /// </summary>
        int ICalabashApplication.Run()
        {
            return base.Run();
        }
        void ICalabashApplication.Shutdown(int exitCode)
        {
            base.Shutdown(exitCode);
        }
    }
}
