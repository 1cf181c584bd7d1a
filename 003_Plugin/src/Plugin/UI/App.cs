/*
 * Hosts the WPF application lifecycle of a plugin UI. On startup it merges resource dictionaries,
 * subscribes to component initialization results and starts the component manager, passing its
 * progress and messages to the startup controller. On completion it builds, sizes and shows the
 * main window on the dispatcher, creates the tray icon, then starts background watchers. An
 * initialization error aborts startup and shuts down instead. The watchers end the app when a
 * named event is signaled or a watched process disappears, and another named event lets a second
 * launch bring this window forward.
 */
using Calabash.Common;
using Calabash.Common.Messages;
using Calabash.UI.Common;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;
using Application = System.Windows.Application;

namespace Plugin.UI
{
  public abstract class App : Application, ICalabashApplication
  {
    protected readonly ILogger logger;
    protected readonly ICalabashServiceProvider serviceProvider;
    public ICalabashServiceProvider ServiceProvider { get => serviceProvider; }
    protected readonly IComponentManger componetManger;
    protected readonly IMessageBus messageBus;
    protected IStartupController startupController;
    protected readonly IApplicationHostConfigure hostConfigure;
    /// <summary>
    /// Set only after the main window is shown, and disposed in OnExit when it implements
    /// IDisposable.
    /// </summary>
    protected UIElement notifyIcon;
    private bool hasError = false;
    /// <summary>
    /// Parsed from the command line; its EventId and ProcessId feed the shutdown watchers started
    /// in Initialize.
    /// </summary>
    protected readonly ObsParameter obsParameter;
    public App(
      ICalabashServiceProvider serviceProvider,
      ILogger logger,
      IMessageBus messageBus,
      IApplicationHostConfigure hostConfigure,
      IAppCommandLineArgs args
      )
    {
      this.serviceProvider = serviceProvider;
      this.messageBus = messageBus;
      componetManger = serviceProvider.GetService<IComponentManger>();
      this.logger = logger;
      this.hostConfigure = hostConfigure;
      this.obsParameter = ObsParameter.GetObsParameter(args);
      // Registered in the constructor, before Startup, so exceptions thrown during component
      // initialization are logged too.
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
      Startup += OnStartup;
    }

    protected void OnStartup(object sender, StartupEventArgs e)
    {
      // Without explicit mode, closing the startup screen or the main window could end the app;
      // here the Shutdown calls in this class end it.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      AddResourceDictionary();
      // 初始化错误处理
      messageBus.Subscre<ComponetInitializeError>(OnComponetInitializeError, 9999);
      messageBus.Subscre<ComponetInitializeCompleted>(this.OnComponetInitializeCompleted, 1);
      messageBus.Publish<AppStarting>(new AppStarting());
      startupController = serviceProvider.GetService<IStartupController>();
      // Without a component manager, initialization isn't started and no progress handlers are
      // attached.
      if (componetManger == null) return;
      componetManger.OnProgress += OnStatupProgress;
      componetManger.OnMessage += OnStatupMessage;
      // Subscriptions and handlers are in place before Initialize, so early progress and results
      // aren't missed.
      componetManger.Initialize();
    }

    private void OnStatupMessage(string message)
    {
      startupController.Message(message);
    }


    private void OnStatupProgress(int total, int completed)
    {
      // Maps progress into 9..99 and leaves 100 for the shown main window: 5 of 10 components
      // gives 0.5 * 90 + 9 = 54.
      var fraction = (double)completed / (double)total;
      var progress = fraction * 90 + 9;
      startupController.Process((int)progress);
    }

    private void OnComponetInitializeError(ComponetInitializeError msg)
    {
      
      // Detaching first keeps late progress events from updating the aborted startup screen.
      componetManger.OnProgress -= OnStatupProgress;
      componetManger.OnMessage -= OnStatupMessage;

      serviceProvider.GetService<IStartupController>().Abort($"组件初始化失败！\n组件名称：{msg.ComponentName}\n错误信息：{msg.Error.Message}", "");
      // The message can arrive off the UI thread, so Shutdown is marshaled to the dispatcher.
      Dispatcher.Invoke(() => { Shutdown(); });
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      if (e.ExceptionObject == null) return;
      if (e.ExceptionObject is Exception exception)
      {
        logger.Error(exception.Message);
        logger.Error(exception.StackTrace);
      }
    }

    private void OnComponetInitializeCompleted(ComponetInitializeCompleted obj)
    {
      componetManger.OnProgress -= OnStatupProgress;
      componetManger.OnMessage -= OnStatupMessage;

      Dispatcher.Invoke(() =>
      {
        // Window creation and sizing run on the dispatcher thread. Sizes larger than the work area
        // are clamped, minimums included, since a larger minimum would push the window past the
        // screen edge: a 1600-wide window on a 1366-wide work area becomes 1366.
        var window = CreateMainFrom();
        var screenWidth = SystemParameters.WorkArea.Width;
        var screenHeight = SystemParameters.WorkArea.Height;
        if (window.Width > screenWidth)
        {
          window.Width = screenWidth;
        }
        if (window.Height > screenHeight)
        {
          window.Height = screenHeight;
        }
        if (window.MinWidth > screenWidth)
        {
          window.MinWidth = screenWidth;
        }
        if (window.MinHeight > screenHeight)
        {
          window.MinHeight = screenHeight;
        }
        MainWindow = window;
        // Subscribed only once the main window exists, because the handler reads MainWindow.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        ShowMainWindow();
        notifyIcon = CreateNotifyIcon();
        startupController.Process(100);
      });
      // Runs after the dispatcher block returns, so the watchers start only once the window is
      // shown.
      Initialize();
    }

    public virtual void ForceShow()
    {
      if (MainWindow == null) return;
      MainWindow.WindowState = WindowState.Normal;
      MainWindow.Topmost = true;
      // Topmost is switched on briefly to bring the window in front of others, then cleared after
      // 100 ms on the dispatcher so it doesn't stay pinned.
      Task.Delay(100).ContinueWith(t =>
      {
        Current.Dispatcher?.Invoke(() => MainWindow.Topmost = false);
      });
      MainWindow.Show();
      MainWindow.Activate();
    }

    /// <summary>
    /// Returns whether the Activated event fired while the window was shown and activated.
    /// </summary>
    public virtual bool ShowMainWindow()
    {
      // Declared before assignment so the handler can unsubscribe itself.
      EventHandler on_actived = null;
      using (var actived = new AutoResetEvent(false))
      {
        on_actived = delegate (object s, EventArgs e)
        {
          actived.Set();
          MainWindow.Activated -= on_actived;
        };
        MainWindow.Topmost = true;
        MainWindow.Activated += on_actived;
        MainWindow?.Focus();
        MainWindow?.Show();
        MainWindow?.Activate();
        Task.Delay(100).ContinueWith(t =>
        {
          Current.Dispatcher?.Invoke(() => MainWindow.Topmost = false);
        });
        // Invoked on the dispatcher thread, so Activated can only have been raised during Show or
        // Activate above; waiting any longer would block the thread that would raise it.
        var isActived = actived.WaitOne(0);
        // Removes the handler when Activated didn't fire, so a later activation can't call Set on
        // the disposed event.
        MainWindow.Activated -= on_actived;
        return isActived;
      }
    }

    protected virtual void Initialize()
    {
      // Another process can signal this named event to bring the running window forward.
      var eventName = hostConfigure.ApplicationMutexName + ".ShowMainWindow";
      // Neither task is awaited, so Initialize returns at once while both keep waiting in the
      // background.
      WaitForSingleWindow(eventName);
      WaitForOBSClose(obsParameter.EventId);
      WatchOBSProcess(obsParameter.ProcessId);
    }

    async protected Task WaitForSingleWindow(string event_name)
    {
      await Task.Run(() =>
      {
        // 确保只存在一个监听
        if (!EventWaitHandle.TryOpenExisting(event_name, out var ev))
        {
          // Opens the event if it already exists, otherwise creates it unsignaled; Reset drops any
          // signal set before this listener started.
          ev = new EventWaitHandle(false, EventResetMode.AutoReset, event_name);
        }
        ev.Reset();
        // Loops for the life of the process; with auto reset, each signal wakes the loop once and
        // shows the window once.
        while (true)
        {
          ev.WaitOne();
          Current.Dispatcher.Invoke(() =>
          {
            var mainWindow = Current.MainWindow;
            logger.Debug("not allow multi open. active this window");
            ForceShow();
          });
        }

      });
    }

    async protected Task WaitForOBSClose(string exitEventName)
    {
      await Task.Run(() =>
      {
        // No event name on the command line means there is nothing to wait for.
        if (string.IsNullOrEmpty(exitEventName)) return;
        EventWaitHandle pingWaitHandle;
        if (!EventWaitHandle.TryOpenExisting(exitEventName, out pingWaitHandle))
        {
          pingWaitHandle = new EventWaitHandle(true, EventResetMode.AutoReset, exitEventName);
        }
        // Blocks a pool thread until the event is signaled, then shuts down on the dispatcher.
        pingWaitHandle.WaitOne();
        Dispatcher.Invoke(() => { Shutdown(); });
      });
    }

    /// <summary>
    /// 监控OBS进程
    /// </summary>
    /// <param name="obsProcessId"></param>
    protected void WatchOBSProcess(string obsProcessId)
    {
      if (string.IsNullOrEmpty(obsProcessId)) return;
      // A missing or non-numeric id leaves the process unwatched.
      if (!Int32.TryParse(obsProcessId, out var obsPid)) return;
      logger.Debug($"Wait OBS Process:{obsPid}");
      Task.Run(() =>
      {
        while (true)
        {
          try
          {
            // Polls the full process list every two seconds; once no process has the id, the app
            // shuts down and the loop ends.
            var processes = System.Diagnostics.Process.GetProcesses().ToList();
            var exist = processes.Any(x => x.Id == obsPid);
            if (!exist)
            {
              logger.Debug("OBS Shutdown With Process Kill!");
              Dispatcher.Invoke(() =>
              {
                Shutdown();
              });
              break;
            }
            Thread.Sleep(2000);
          }
          catch (Exception e)
          {
            // A failure while listing processes is treated like the process being gone and also
            // shuts down.
            logger.Debug("OBS Shutdown With Process Exception:" + e.Message);
            Dispatcher.Invoke(() =>
            {
              Shutdown();
            });
            break;
          }
        }
      });
    }

    /// <summary>
    /// 创建主页面
    /// </summary>
    /// <returns></returns>
    protected abstract Window CreateMainFrom();

    /// <summary>
    /// 创建托盘图标
    /// </summary>
    protected abstract UIElement CreateNotifyIcon();

    protected override void OnExit(ExitEventArgs e)
    {
      if (!hasError)
      {
        messageBus.Publish(new AppExiting());
        componetManger.ShutDown();
        (notifyIcon as IDisposable)?.Dispose();
      }
    }

    protected abstract string AppName { get; }

    private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
    {
      var mainWindow = MainWindow;
      // Uses the screen under the window's top-left corner, which can differ from the primary
      // screen after a display change.
      var topLeft = mainWindow.PointToScreen(new Point(0, 0));
      var workingArea = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)topLeft.X, (int)topLeft.Y)).WorkingArea;
      // The working area is in pixels and the window in device-independent units.
      var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(mainWindow);
      // For example, a 2560-pixel-wide working area at 150% scale allows 2560 / 1.5 ≈ 1707 units.
      var w = workingArea.Width / dpi.DpiScaleX;
      var h = workingArea.Height / dpi.DpiScaleY;
      if (mainWindow.Width > w)
      {
        mainWindow.Width = w;
      }
      if (mainWindow.Height > h)
      {
        mainWindow.Height = h;
      }
      if (mainWindow.MinWidth > w)
      {
        mainWindow.MinWidth = w;
      }
      if (mainWindow.MinHeight > h)
      {
        mainWindow.MinHeight = h;
      }
    }

    private void AddResourceDictionary()
    {
      var resources = Application.Current.Resources.MergedDictionaries;
      // Clearing first leaves only dictionaries from the providers below.
      resources.Clear();
      var xamlParser = new XamlReader();
      // OrderBy on a bool puts providers that aren't modules first and modules last; WPF searches
      // merged dictionaries from the last one backward, so module resources win on key conflicts.
      foreach (var item in serviceProvider.GetServices<IResourceDictionaryProvider>()
        .OrderBy(t => t is ICalabashModule)
        .SelectMany(p => p.Resources)
        .ToList())
      {
        this.Resources.MergedDictionaries.Add(item);
      }
    }

    /// <summary>
    /// Explicit interface members forward to Application, so callers of the interface start and
    /// stop the WPF loop.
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
