/*
 * View model that offers a command to add a browser source to OBS and keeps that command's enabled
 * flag in step with the source service. The constructor subscribes to the service's state and
 * reset events and starts two background tasks. One checks OBS at startup and may shut the
 * application down. The other waits until the service is ready and then reads the initial enabled
 * state. Every service callback is sent to the UI dispatcher before it touches bound state or
 * raises this class's events.
 */
using Calabash.UI.Common;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{
    using Calabash.Common;
    using Calabash.UI;
    using Plugin.Abstract.Services;
    using Plugin.Abstract.ViewModels;

    [Inject(typeof(IViewModel), "plugin.view.AddObsSourceView")]
    internal class AddObsSourceView : ViewModel, IAddObsSourceView
    {
        private readonly IMessageBoxHelper messageBoxHelper;
        private readonly IBrowserSourceService4Template obsSourceService;
        private bool _addOBSSourceEnable;

        public AddObsSourceView(IMessageBoxHelper messageBoxHelper, IBrowserSourceService4Template obsSourceService)
        {
            this.messageBoxHelper = messageBoxHelper;
            this.obsSourceService = obsSourceService;
            // The subscriptions are made before the two tasks start, so a state change raised
            // while they run is not missed.
            AddOBSSource = new CalabashCommand(AddOBSSourceHandler);
            this.obsSourceService.AddStateChanged += ObsSourceAddAvailableHandler;
            this.obsSourceService.SourceSettingReset += ObsSourceSettingResetHandler;
            // The returned task is not awaited, so the constructor returns before the check
            // finishes.
            VerifyObsStartup();
            Init();
        }

        private void Init()
        {
            // WaitReady blocks, so it runs on a pool thread. Only the property update is sent back
            // to the UI thread with a synchronous Invoke.
            Task.Run(() =>
            {
                obsSourceService.WaitReady();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SetEnable(obsSourceService.AddOBSSourceEnable);
                });
            });
        }

        /// <summary>
        /// Service events can come from any thread. Both events are raised on the UI thread,
        /// ObsSourceAvailable first and then SourceChanged, and both carry the original event args.
        /// </summary>
        private void ObsSourceSettingResetHandler(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.ObsSourceAvailable?.Invoke(this, e);
                SourceChanged?.Invoke(this, e);
            });
        }

        private void ObsSourceAddAvailableHandler(object sender, bool addOBSSourceEnable)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SetEnable(addOBSSourceEnable);
            });
        }

        public event EventHandler SourceChanged;
        public event EventHandler ObsSourceAvailable;

        [Obfuscation(Exclude = true)]
        public ICommand AddOBSSource { get; }

        [Obfuscation(Exclude = true)]
        public bool AddOBSSourceEnable => _addOBSSourceEnable;

        /// <summary>
        /// Stores the flag and raises change notification. Callers in this class always reach it
        /// through the dispatcher.
        /// </summary>
        private void SetEnable(bool enable)
        {
            _addOBSSourceEnable = enable;
            this.TriggerPropertyChanged(nameof(AddOBSSourceEnable));
        }

        private void AddOBSSourceHandler(object e)
        {
            this.obsSourceService.AddSourceToOBS();
        }

        private Task VerifyObsStartup()
        {
            // A faulted check is ignored. A result of true shows a modal notice and then shuts the
            // application down. False, or a missing main window, does nothing.
            return obsSourceService.VerifyObsStartup().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    return;
                }

                if (t.IsCompleted && t.Result)
                {
                    // Show is modal (mode: true), so Shutdown runs only after the user dismisses
                    // the message.
                    Action shutDownAction = () =>
                    {
                        this.messageBoxHelper.Show(Application.Current.MainWindow, "obs未启动", mode: true);
                        Application.Current.Shutdown();
                    };
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var mainWindow = Application.Current.MainWindow;
                        if (mainWindow != null)
                        {
                            // A window that is already loaded gets the action at once. Otherwise
                            // the action is deferred to the Loaded event so the message box has a
                            // loaded owner.
                            if (mainWindow.IsLoaded)
                            {
                                shutDownAction.Invoke();
                                return;
                            }

                            mainWindow.Loaded += (s, e) =>
                            {
                                shutDownAction.Invoke();
                            };
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Passes straight through to the service. Width and height stay null when the caller omits
        /// them.
        /// </summary>
        public void SetSource(string sourceId, string url, int? width = null, int? height = null)
        {
            this.obsSourceService.SetSource(sourceId, url, width, height);
        }

        public Task<bool> SetSourceSetting()
        {
            return this.obsSourceService.SetSourceSetting();
        }
    }
}
