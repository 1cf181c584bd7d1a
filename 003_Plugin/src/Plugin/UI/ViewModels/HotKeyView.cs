/*
 * Shows and controls whether global hotkeys are on, with login state as a gate. The constructor
 * records the current login state and subscribes to user changes and to the hotkey service's
 * enable-state events. It then runs RegistHotkey, which the user-change handler also reruns.
 * RegistHotkey pushes the saved setting into the service when logged in, or clears all hotkeys and
 * forces the state off when logged out. Event handlers run on the UI thread through the
 * dispatcher, so isEnabled and property notifications are only touched there.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.HotKeys;
using Plugin.Abstract.Setting;
using Plugin.Abstract.ViewModels;
using Plugin.Common;
using Plugin.UI.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using IView = Plugin.Abstract.ViewModels.IHotKeyView;

namespace Plugin.UI.ViewModels
{ 
    [Inject(LifetimeType.InstancePerDependency)]
    public class HotKeyView : ViewModel, IView
    {
        private readonly ILogger logger;
        private readonly IMessageBoxHelper messageBoxHelper;
        private readonly IUserService userService;
        private readonly IHotKeyService hotKeyService;
        private readonly ISysSettingService sysSettingService;
        private readonly IAppLogDispatcher appLogDispatcher;
        private bool isLogin;
        private bool isEnabled;

        public HotKeyView(ILoggerProvider loggerProvider, IUserService userService, IHotKeyService hotKeyService, ISysSettingService sysSettingService, IAppLogDispatcher appLogDispatcher, IMessageBoxHelper messageBoxHelper)
        {
            // Logger category is the runtime type name, so a subclass logs under its own name.
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            this.userService = userService;
            this.hotKeyService = hotKeyService;
            this.sysSettingService = sysSettingService;
            this.appLogDispatcher = appLogDispatcher;
            this.messageBoxHelper = messageBoxHelper;
            this.isLogin = userService.IsLogin;

            this.userService.UserChanged += OnUserChanged;
            this.hotKeyService.EnableStageChanged += OnEnableStageChanged;
            // Runs after isLogin is captured, because RegistHotkey branches on it.
            this.Init();
        }

        private void PublishLog(string msg)
        {
            appLogDispatcher.EnqueueMessage(new DefaultLogContent(msg));
        }

        private void OnEnableStageChanged(bool value)
        {
            // Invoke is synchronous, so the thread raising the service event waits until the UI
            // thread has applied the new state.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only a real change raises PropertyChanged, which avoids redundant notifications
                // when the service echoes a value this view model set.
                if (isEnabled != value)
                {
                    isEnabled = value;
                    this.TriggerPropertyChanged(nameof(IsEnabled));
                }
            });

        }

        private void Init()
        {
            this.RegistHotkey();
        }

        private void RegistHotkey()
        {
            try
            {
                // A missing (null) HotkeyEnabled setting counts as false.
                var enbaled = sysSettingService.Setting.HotkeyEnabled.GetValueOrDefault();
                if (this.isLogin)
                {
                    hotKeyService.IsEnabled = enbaled;
                }
                else
                {
                    // When logged out, every registered hotkey is removed and the state shown is
                    // forced to false, whatever the saved setting says.
                    hotKeyService.RemoveAll();
                    enbaled = false;
                }
                if (!enbaled)
                {
                    PublishLog(GlobalStaticResources.HotKeyDisableWarning);
                }

                this.isEnabled = enbaled;
                this.TriggerPropertyChanged(nameof(IsEnabled));
            }
            catch (Exception e)
            {
                // Failures are only logged, leaving isEnabled at its previous value.
                this.logger.Error($"Init HotKey View Err. {e.Message}");
            }
        }

        private void OnUserChanged(IUser user)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Re-reads IsLogin from the service rather than from the passed user, then
                // reapplies the hotkey state for the new login.
                this.isLogin = userService.IsLogin;
                RegistHotkey();
            });
        }

        [Obfuscation(Exclude = true)]
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                // Logged-out users get a warning box and the state stays false; the service is not
                // touched.
                if (!this.isLogin)
                {
                    messageBoxHelper.Show(Application.Current.MainWindow, GlobalStaticResources.LoginBeforeOperation, "警告");
                    isEnabled = false;
                }
                else
                {
                    isEnabled = value;
                    hotKeyService.IsEnabled = value;
                }
                // Raised on both branches, so a bound toggle snaps back to false after a refused
                // change.
                this.TriggerPropertyChanged(nameof(IsEnabled));

                PublishLog(string.Format(GlobalStaticResources.HotKeyStateChangedInfomation, value ? "开启" : "关闭"));
            }
        }
    }
}
