/*
 * Keeps the signed-in user's settings object in the sources field of SourceReadyService and
 * follows login state. It starts with defaults. It loads through the setting provider on login, or
 * at construction if a user is already logged in. On logout it swaps back to defaults, resetting
 * the ready event around the swap. Apply writes one setting into the object, raises SettingChanged
 * and by default saves the whole object, and Save does nothing without a logged-in user.
 */
using Calabash.Common;
using Plugin.Abstract.Services;
using Plugin.Abstract.Setting;
using System;
using System.Threading.Tasks;

namespace Plugin.Services
{
    public abstract class BaseSettingService<T> : SourceReadyService<T>, ISettingService<T> where T : class, IFullSetting
    {
        protected readonly IUserService userService;
        protected readonly ISettingProvider<T> settingProvider;
        public event EventHandler<IAppSetting> SettingChanged;
        public abstract T GetDefaultSetting();

        public BaseSettingService(ILogger logger, IUserService userService, ISettingProvider<T> settingProvider) : base(logger)
        {
            this.userService = userService;
            this.settingProvider = settingProvider;
            // GetDefaultSetting runs from this base constructor, before any subclass constructor
            // body.
            this.sources = GetDefaultSetting();
            this.userService.Login += OnUserLogin;
            this.userService.Logout += OnUserLogout;
            if (this.userService.IsReady && this.userService.IsLogin)
            {
                this.QuerySource();
            }
        }

        private void OnUserLogin(object sender, EventArgs e)
        {
            this.QuerySource();
        }
        private void OnUserLogout(object sender, EventArgs e)
        {
            // Defaults replace the previous user's values, so the logged-out state exposes
            // defaults, and listeners are told of the change afterwards.
            this.readyEvent.Reset();
            this.sources = GetDefaultSetting();
            this.readyEvent.Set();
            this.TriggerSourceChanged();
        }

        public async override Task<T> Query()
        {
            return await Task.Run(() =>
            {
                // Runs on the thread pool because a provider such as BaseCloudSettingProvider
                // loads synchronously. A null result, for example from a failed cloud load, falls
                // back to defaults.
                return settingProvider.LoadSettings() ?? this.GetDefaultSetting();
            });
        }

        public virtual void Apply(IAppSetting setting, bool save = true)
        {
            if (setting == null)
                return;
            // If sources is null, the write is skipped, but the event is still raised and Save
            // still runs.
            this.sources?.Set(setting);
            this.SettingChanged?.Invoke(this, setting);
            if (save)
                this.Save();
        }

        protected void TriggerSettingChanged(object sender, IAppSetting appSetting)
        {
            SettingChanged?.Invoke(sender, appSetting);
        }

        public virtual void Save()
        {
            // Without a login, applied changes stay in memory only.
            if (!userService.IsLogin)
                return;
            this.settingProvider.SaveSettings(this.sources);
        }

        public virtual void Dispose()
        {
            userService.Login -= OnUserLogin;
            userService.Logout -= OnUserLogout;
        }
    }

}
