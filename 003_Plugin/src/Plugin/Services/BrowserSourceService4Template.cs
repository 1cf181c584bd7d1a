/*
 * Tracks whether the browser sources named by a configuration provider exist in the browser
 * provider's source list, and signals readiness, add state and setting resets. Init runs on a
 * background task: it loads the sorted configured ids and sets waitSourceIds, then reads the
 * provider's current list, decides whether adding is needed and finally sets the inherited
 * waitReady. SourceListChanged notifications reach OnSourceListChanged, which refreshes the cached
 * register list and recomputes the add state; that work is deferred until waitSourceIds is set.
 * sourceIds and sourceRegisterList are shared between these threads, and the register list is
 * guarded by its own lock.
 */
using Calabash.Common;
using Plugin.Abstract.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services
{
    /// <summary>
    /// template 使用
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class BrowserSourceService4Template : BrowserSourceServiceBase, IBrowserSourceService4Template
    {
        /// <summary>
        /// Provider of the expected source ids; the constructor decides which registered provider
        /// this is.
        /// </summary>
        protected readonly IBrowserSourceConfigurationProvider sourceConfigurationProvider;
        /// <summary>
        /// True when the provider's source ids differ from the configured ones; written by Init and
        /// OnSourceListChanged, exposed through AddOBSSourceEnable and AddStateChanged.
        /// </summary>
        private bool _addOBSSourceEnable;

        private ICalabashServiceProvider calabashServiceProvider;

        private IBroswerSourceSocketMessageHandler broswerSourceSocketMessageHandler;

        /// <summary>
        /// Set once by Init after sourceIds is filled and never reset. Derived field initializers
        /// run before the base constructor, so this event and both lists already exist if the base
        /// subscription delivers a SourceListChanged early.
        /// </summary>
        private System.Threading.ManualResetEvent waitSourceIds = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Configured ids kept in ascending order, so they can be compared with SequenceEqual
        /// against sorted provider ids.
        /// </summary>
        private System.Collections.Generic.List<string> sourceIds = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Last source list received from the provider, replaced as a whole by
        /// SetSourceRegisterList.
        /// </summary>
        private System.Collections.Generic.List<ISourceRegister> sourceRegisterList = new System.Collections.Generic.List<ISourceRegister>();

        public BrowserSourceService4Template(ILoggerProvider loggerProvider, ICalabashServiceProvider calabashServiceProvider, ISourceSettingFactory sourceSettingFactory, System.Collections.Generic.IEnumerable<IBrowserSourceConfigurationProvider> sourceConfigurationProviders) : base(loggerProvider, sourceSettingFactory)
        {
            this.calabashServiceProvider = calabashServiceProvider;
            // Takes the first provider that is not a template provider, then falls back to the
            // first of any kind, which is null when none are registered.
            this.sourceConfigurationProvider = sourceConfigurationProviders.FirstOrDefault(t => !(t is Template.ITemplateSourceConfigureProvider));
            if (this.sourceConfigurationProvider == null)
            {
                this.sourceConfigurationProvider = sourceConfigurationProviders.FirstOrDefault();
            }
            // The handler is optional; without it BroswerSourceInnerSizeChanged never fires.
            this.broswerSourceSocketMessageHandler = this.calabashServiceProvider.GetService<IBroswerSourceSocketMessageHandler>();
            if (this.broswerSourceSocketMessageHandler != null)
            {
                this.broswerSourceSocketMessageHandler.ClientInnerSizeChanged += BroswerSourceSocketMessageHandler_ClientInnerSizeChanged;
            }
            // Started last, so both providers and the size handler are assigned before the
            // background work reads them.
            this.Init();
        }

        /// <summary>
        /// 浏览器窗口内尺寸改变
        /// </summary>
        public event EventHandler<System.Windows.Size> BroswerSourceInnerSizeChanged;

        private void BroswerSourceSocketMessageHandler_ClientInnerSizeChanged(object sender, System.Windows.Size e)
        {
            this.logger.Debug($"broswer content size changed.{e}");
            this.BroswerSourceInnerSizeChanged?.Invoke(sender, e);
        }

        private void Init()
        {
            Task.Run(() =>
            {
                this.sourceConfigurationProvider.WaitReady();
                var ids = this.sourceConfigurationProvider.GetSourceIds();
                if (ids != null)
                {
                    // Sorted for the SequenceEqual checks; the list is filled before waitSourceIds
                    // is set, so any waiter sees it complete.
                    ids = ids.OrderBy(p => p);
                    this.sourceIds.AddRange(ids);
                }
                this.waitSourceIds.Set();

                this.browserSourceSettingProvider.WaitReady();
                var list = this.browserSourceSettingProvider.GetSourceList();
                this.SetSourceRegisterList(list);
                // Example: with configured {a,b}, a provider list {a,b} gives false and settings
                // are applied at once, while {a} gives true and nothing is applied here.
                this._addOBSSourceEnable = !this.SourceIsExist(list);
                if (!this._addOBSSourceEnable)
                {
                    this.SetSourceSetting();
                }
                // With an IDouyinBrowserSourceSettingProvider the configured ids are passed to
                // AddSourceToOBS whatever the match result was.
                if (this.SourceSettingProvider is IDouyinBrowserSourceSettingProvider)
                {
                    this.AddSourceToOBS();
                }
                // Set only after every step above, so IsReady and WaitReady in the base report
                // that the whole startup has finished.
                this.waitReady.Set();
            });
        }

        private bool SourceIsExist(System.Collections.Generic.IEnumerable<ISourceRegister> exist_source_list)
        {
            // True only on an exact match of the sets: duplicate OBS ids are collapsed, but an
            // extra or missing id makes it false. For example, expected {a,b} and OBS {b,a,a}
            // match, while OBS {a,b,c} does not. A null list, as SetSourceRegisterList also
            // allows, matches nothing.
            if (exist_source_list != null && exist_source_list.Select(p => p.SourceId).Distinct().OrderBy(p => p).ToList().SequenceEqual(this.sourceIds))
            {
                return true;
            }
            return false;
        }

        private void SetSourceRegisterList(System.Collections.Generic.IEnumerable<ISourceRegister> source_list)
        {
            if (source_list == null)
            {
                return;
            }
            // Locked, because SetSourceSetting's task reads the list on another thread.
            lock (this.sourceRegisterList)
            {
                this.sourceRegisterList.Clear();
                this.sourceRegisterList.AddRange(source_list);
            }
        }

        /// <summary>
        /// Runs on each provider list change: the add state is recomputed against the configured
        /// ids, and settings are reapplied when at least one configured id is present.
        /// </summary>
        protected override void OnSourceListChanged(object sender, System.Collections.Generic.IEnumerable<ISourceRegister> source_list)
        {
            this.SetSourceRegisterList(source_list);

            Action<System.Collections.Generic.IEnumerable<ISourceRegister>> action = (a) =>
            {
                var _source_ids = this.sourceIds;
                var exist_source_ids = a.Select(p => p.SourceId).Distinct().OrderBy(p => p).ToList();
                // Any overlap counts: configured {a,b} with provider ids {b,c} gives true here
                // while the sets still differ, so the add state is also true.
                var hasDouyinSourceId = _source_ids.Intersect(exist_source_ids).Any();
                _addOBSSourceEnable = !exist_source_ids.SequenceEqual(_source_ids);
                AddStateChanged?.Invoke(this, _addOBSSourceEnable);
                if (hasDouyinSourceId)
                {
                    this.SetSourceSetting();
                }
            };

            // A zero timeout only tests the signal. Before Init has loaded the ids, the work moves
            // to a task that blocks until they are ready, taking the list as state so each task
            // keeps its own snapshot.
            if (this.waitSourceIds.WaitOne(0))
            {
                action.Invoke(source_list);
            }
            else
            {
                var task = new Task((obj) =>
                {
                    this.waitSourceIds.WaitOne();
                    var a = obj as System.Collections.Generic.IEnumerable<ISourceRegister>;
                    action.Invoke(a);
                }, source_list);
                task.Start();
            }
        }

        public event EventHandler<bool> AddStateChanged;

        public bool AddOBSSourceEnable => this._addOBSSourceEnable;

        /// <summary>
        /// Returns true when the OBSPlus provider reports a connection error before becoming ready,
        /// and false once it is ready or when the provider is of another kind.
        /// </summary>
        public Task<bool> VerifyObsStartup()
        {
            if (this.browserSourceSettingProvider is IOBSPlusBrowserSourceSettingProvider obsPlusProvider)
            {
                return Task.Run(() =>
                {
                    var connectError = false;
                    // Waits in 50 ms steps and checks the error flag between them, until one of
                    // the two outcomes occurs.
                    while (!connectError)
                    {
                        if (obsPlusProvider.IsConnectError)
                        {
                            connectError = true;
                            break;
                        }
                        else if (this.browserSourceSettingProvider.WaitReady(TimeSpan.FromMilliseconds(50)))
                        {
                            break;
                        }
                    }
                    return connectError;
                });
            }
            return Task.FromResult(false);
        }

        public event EventHandler SourceSettingReset;

        /// <summary>
        /// Raises SourceSettingReset; the returned flag is false only when the configured ids are
        /// not loaded yet.
        /// </summary>
        public Task<bool> SetSourceSetting()
        {
            // This provider kind skips the existence check and resets at once.
            if (this.browserSourceSettingProvider is IDouyinBrowserSourceSettingProvider)
            {
                this.SourceSettingReset?.Invoke(this, EventArgs.Empty);
                return Task.FromResult(true);
            }
            return Task.Run(() =>
            {
                if (!this.waitSourceIds.WaitOne(0))
                {
                    return false;
                }
                bool sourceExist;
                // The cached list is checked first under its lock; the polling below asks the
                // provider directly.
                lock (this.sourceRegisterList)
                    sourceExist = this.SourceIsExist(this.sourceRegisterList);
                var count = 0;
                // Up to nine more polls at 100 ms intervals, about one second in all, while the
                // sources have not appeared.
                while (!sourceExist && (++count) < 10)
                {
                    sourceExist = this.SourceIsExist(this.browserSourceSettingProvider.GetSourceList());
                    Thread.Sleep(100);
                }
                // Raised whether or not the sources were found in time.
                this.SourceSettingReset?.Invoke(this, EventArgs.Empty);
                return true;
            });
        }

        /// <summary>
        /// Passes all configured ids, which is an empty list if Init has not loaded them yet.
        /// </summary>
        public void AddSourceToOBS()
        {
            this.browserSourceSettingProvider.AddSourceToOBS(this.sourceIds);
        }

    }
}
