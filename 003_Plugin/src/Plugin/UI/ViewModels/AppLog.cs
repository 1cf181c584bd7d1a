/*
 * Log panel view model. It subscribes to the application log dispatcher and starts it, copies each
 * viewable message onto the UI thread into an observable list, and shows that list through a
 * filtered ListCollectionView. The filter depends on the log level and on a set of per-type check
 * boxes, and it is re-run when either of them changes. Older entries are trimmed as new ones
 * arrive to limit the list's size. The constructor also chooses whether the panel starts visible,
 * from an environment variable and the plugin kind.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{
    using Calabash.Common;
    using Calabash.UI;
    using Calabash.UI.Common;
    using Plugin.Abstract;
    using Plugin.Abstract.Services;
    using Plugin.Abstract.Setting;
    using Plugin.Common;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    [Inject(typeof(IViewModel), "plugin.view.AppLog")]
    internal class AppLog : ViewModel, Plugin.Abstract.ViewModels.IAppLog
    {
        private readonly ILogger logger;
        private readonly IAppLogDispatcher appLogDispatcher;
        private readonly ListCollectionView viewSource;
        private readonly ObservableCollection<IAppLog> logs;
        private int logLevel;
        /// <summary>
        /// Maps the two level labels to the values 0 and 1 that LogLevel and OnFilter use.
        /// </summary>
        private Resource logLevelResource = new Resource
        {
            { "标准",0 },
            { "详细", 1 },
        };

        /// <summary>
        /// Each entry pairs a label with the exact log Type it enables at level 1. All start
        /// checked. A danmu Type that is not listed here is never shown at level 1.
        /// </summary>
        private ObservableCollection<LogFilterItem> filterSource = new ObservableCollection<LogFilterItem>
        {
            new LogFilterItem("弹幕", "app.log.danmu.chat",true),
            new LogFilterItem("礼物", "app.log.danmu.gift",true),
            new LogFilterItem("进场", "app.log.danmu.joinRoom",true),
            new LogFilterItem("关注", "app.log.danmu.follow",true),
            new LogFilterItem("点赞", "app.log.danmu.Like",true),
            new LogFilterItem("其他", "app.log.danmu.Other",true),
        };
        private bool isDouyinPlugin;

        public AppLog(ILoggerProvider loggerProvider, IAppLogDispatcher appLogDispatcher, IEnviormentArgsProvider args)
        {
            logger = loggerProvider.GetLogger("DeamonLog");
            this.appLogDispatcher = appLogDispatcher;
            logs = new ObservableCollection<IAppLog>();
            var viewSource = new ListCollectionView(logs);
            isDouyinPlugin = args.IsDouyinPlugin;
            viewSource.Filter = new System.Predicate<object>(OnFilter);
            this.viewSource = viewSource;
            var showString = Environment.GetEnvironmentVariable(EnviormentVariableKeys.LogDefaultShow);

            // Only a case-insensitive "false" hides the panel at start. A missing variable or any
            // other value keeps the default of true.
            if (!string.IsNullOrEmpty(showString) && showString.ToLower().Equals("false"))
            {
                show = false;
            }

            // Checked after the environment variable, so the Douyin plugin shows the log whatever
            // that variable says.
            if (isDouyinPlugin)
            {
                show = true;
            }

            this.appLogDispatcher.OnLog += OnLogHandler;
            this.appLogDispatcher.Start();
            ShowLog = new CalabashCommand(OnShowLog);
            Clear = new CalabashCommand(OnClear);
            Init();
        }

        /// <summary>
        /// Refreshes the view only for IsChecked changes, so changes to other properties of a
        /// filter item do not re-run the filter over every log.
        /// </summary>
        private void FilterChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is LogFilterItem))
            {
                return;
            }

            if (e.PropertyName != nameof(LogFilterItem.IsChecked))
            {
                return;
            }

            this.viewSource.Refresh();
        }

        /// <summary>
        /// Subscribes to every filter item. InitChecked bypasses the notifying setter, so a change
        /// made through it does not trigger a refresh.
        /// </summary>
        private void Init()
        {
            foreach (var item in filterSource)
            {
                item.PropertyChanged += FilterChanged;
            }
        }

        /// <summary>
        /// Level 0 shows every non-danmu entry. Any other level shows all ApplogItems, plus danmu
        /// items whose Type exactly matches a checked filter. Anything that is not an IAppLog is
        /// hidden.
        /// </summary>
        private bool OnFilter(object obj)
        {
            if (obj is IAppLog logItem)
            {
                if (logLevel == 0)
                {
                    return !(logItem is DanmuLogItem);
                }

                return logItem is ApplogItem || filterSource.Where(t => t.IsChecked).Any(t => t.Type == logItem.Type);
            }

            return false;
        }

        private void OnLogHandler(object sender, IAppLogMessage e)
        {
            // Messages that are not IAppLog4View are dropped. The 1 ms wait blocks the
            // dispatcher's calling thread before the entry is queued.
            if (e is IAppLog4View log)
            {
                Task.Delay(1).Wait();
                // Queued asynchronously. If there is no current Application, the entry is silently
                // lost.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    var content = log.ToViewString();
                    var type = log.Type;
                    // A Type that begins with app.log.danmu becomes a DanmuLogItem; null, empty or
                    // other types become an ApplogItem. OnFilter relies on this class split.
                    if (!string.IsNullOrEmpty(type) && type.StartsWith("app.log.danmu"))
                    {
                        var danmuLogs = this.logs.OfType<DanmuLogItem>();
                        if (danmuLogs != null)
                        {
                            var count = danmuLogs.Count();
                            // The oldest danmu entry is removed only when more than 500 exist, so
                            // the danmu count settles at 501. For example, 501 minus 1 plus 1 is
                            // 501.
                            if (count > 500)
                            {
                                var firstItem = danmuLogs.FirstOrDefault();
                                logs.Remove(firstItem);
                            }

                            this.logs.Add(new DanmuLogItem(content, log.Type));
                        }
                    }
                    else
                    {
                        // 为了性能
                        if (logs.Count() > 2000)
                        {
                            // Removes the oldest entry of either kind whenever more than 2000
                            // entries exist. This check runs only for non-danmu messages.
                            logs.RemoveAt(0);
                        }

                        this.logs.Add(new ApplogItem(content, log.Type));
                    }
                }));
            }
        }

        private void OnClear(object obj)
        {
            logs.Clear();
        }

        private bool show = true;

        private void OnShowLog(object obj)
        {
            Show = !show;
        }

        /// <summary>
        /// The view is refreshed before LogLevel is notified, so bindings that react to the
        /// notification already see the newly filtered view.
        /// </summary>
        private void SetLogLevel(int value)
        {
            logLevel = value;
            viewSource.Refresh();
            this.TriggerPropertyChanged(nameof(LogLevel));
        }

        [Obfuscation(Exclude = true)]
        public bool IsDouyinPlugin => isDouyinPlugin;

        [Obfuscation(Exclude = true)]
        public bool Show
        {
            get
            {
                return this.show;
            }

            set
            {
                this.show = value;
                this.TriggerPropertyChanged(nameof(Show));
            }
        }


        [Obfuscation(Exclude = true)]
        public ICommand ShowLog { get; private set; }

        [Obfuscation(Exclude = true)]
        public ICollectionView LogsView => this.viewSource;

        [Obfuscation(Exclude = true)]
        public IResource Resources
        {
            get
            {
                return this.logLevelResource;
            }
        }

        [Obfuscation(Exclude = true)]
        public IEnumerable<LogFilterItem> FilterResources => filterSource;

        [Obfuscation(Exclude = true)]
        public int LogLevel
        {
            get
            {
                return this.logLevel;
            }

            set
            {
                this.SetLogLevel(value);
            }
        }

        [Obfuscation(Exclude = true)]
        public IEnumerable<IAppLog> Logs => this.logs;

        [Obfuscation(Exclude = true)]
        public ICommand Clear { get; private set; }
    }

    internal class ApplogItem : ViewModel, IAppLog
    {
        public ApplogItem(string content, string type)
        {
            this.Type = type;
            this.Content = content;
        }

        [Obfuscation(Exclude = true)]
        public string Type { get; }

        [Obfuscation(Exclude = true)]
        public string Content { get; }
    }

    internal class DanmuLogItem : ViewModel, IAppLog
    {
        public DanmuLogItem(string content, string type)
        {
            this.Type = type;
            this.Content = content;
        }

        [Obfuscation(Exclude = true)]
        public string Type { get; }

        [Obfuscation(Exclude = true)]
        public string Content { get; }
    }

    internal class LogFilterItem : ViewModel
    {
        /// <summary>
        /// The constructor writes the field directly, so building an item raises no change
        /// notification.
        /// </summary>
        public LogFilterItem(string name, string type, bool isChecked)
        {
            this.Name = name;
            this.Type = type;
            this.isChecked = isChecked;
        }
        private bool isChecked;

        public void InitChecked(bool isChecked)
        {
            this.isChecked = isChecked;
        }

        [Obfuscation(Exclude = true)]
        public string Name { get; }

        [Obfuscation(Exclude = true)]
        public string Type { get; }

        [Obfuscation(Exclude = true)]
        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                this.isChecked = value;
                this.TriggerPropertyChanged(nameof(IsChecked));
            }
        }
    }
}
