/*
 * Persists system settings to sys.dat through LocalSettingProvider and offers setters for the
 * exit-on-close option, the start-up hotkey switch and the theme. An environment variable can
 * override the default hotkey value, and it is read before the file is loaded. Each setter changes
 * the current setting only when it is the concrete SysSetting type, then saves.
 */
using Calabash.Common;
using Plugin.Abstract;
using Plugin.Abstract.Setting;
using Plugin.Abstract.Services;
using Plugin.Common;
using Plugin.Services.DTO;
using System;
using System.Threading.Tasks;

namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    public class SysSettingService : LocalSettingProvider<ISysSetting>, ISysSettingService
    {
        /// <summary>
        /// Default for the hotkey switch in new settings; true unless the environment variable says
        /// otherwise.
        /// </summary>
        private bool defaultHotKeyEnabled = true;
        public SysSettingService(ILoggerProvider loggerProvider, IAppConfigure appConfigure, ISerializableService serializableService) : base(loggerProvider.GetLogger("SysSettingService"), appConfigure, serializableService)
        {
            var def = Environment.GetEnvironmentVariable(EnviormentVariableKeys.HotkeyDefaultEnabled);
            if (!string.IsNullOrEmpty(def))
            {
                // Case-insensitive: "TRUE" gives true, while any other non-empty text, such as
                // "1", gives false.
                this.defaultHotKeyEnabled = def.ToLower().Equals("true");
            }

            // Runs after the environment read, so any default built during loading already uses
            // the override.
            this.Init();
        }

        private void Init()
        {
            this.LoadSetting();
        }

        protected override string GetFileName()
        {
            return "sys.dat";
        }

        public override ISysSetting GetDefaultSetting()
        {
            return new SysSetting(null, defaultHotKeyEnabled);
        }

        /// <summary>
        /// 设置当主窗体关闭时退出程序开关
        /// </summary>
        /// <param name="value"></param>
        public void SetExitWhenClosedMainWindow(bool value)
        {
            // Any other ISysSetting implementation is left unchanged and nothing is saved.
            if (this.setting is SysSetting setting)
            {
                setting.SetExitOption(value);
                this.Save();
            }
        }

        protected override async Task<ISysSetting> LoadSettingFromFile()
        {
            // Deserializes as the concrete SysSetting, so the setters' type check can succeed.
            return await base.LoadFile<SysSetting>();
        }

        public void SetHotKeyEnabledWhenStart(bool value)
        {
            if (this.setting is SysSetting setting)
            {
                setting.SetHotKeyEnabled(value);
                this.Save();
            }
        }

        public void SetTheme(string theme)
        {
            if (this.setting is SysSetting setting)
            {
                setting.SetTheme(theme);
                this.Save();
            }
        }
    }
}
