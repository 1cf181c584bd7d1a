/*
 * Holds the system options (exit when the main window closes, hotkeys enabled, theme), exposed
 * read-only through ISysSetting and changed only through the Set methods. The options are
 * nullable, so an option that was never set stays null rather than false.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;

namespace Plugin.Services.DTO
{
    public class SysSetting : ISysSetting
    {
        [JsonProperty("ExitWhenClosedMainWindow")]
        protected bool? exitWhenClosedMainWindow;
        [JsonProperty("HotkeyEnabled")]
        protected bool? hotkeyEnabled;
        [JsonProperty("Theme")]
        protected string theme;
        bool? ISysSetting.ExitWhenClosedMainWindow => exitWhenClosedMainWindow;

        bool? ISysSetting.HotkeyEnabled => hotkeyEnabled;

        string ISysSetting.Theme => theme;

        /// <summary>
        /// Theme is not taken here and stays null until Set or SetTheme assigns it.
        /// </summary>
        public SysSetting(bool? exitWhenClosedMainWindow, bool? hotkeyEnabled)
        {
            this.exitWhenClosedMainWindow = exitWhenClosedMainWindow;
            this.hotkeyEnabled = hotkeyEnabled;
        }
        /// <summary>
        /// Copies all three values, nulls included, so an option unset in the source becomes unset
        /// here too.
        /// </summary>
        public void Set(ISysSetting setting)
        {
            exitWhenClosedMainWindow = setting.ExitWhenClosedMainWindow;
            hotkeyEnabled = setting.HotkeyEnabled;
            theme = setting.Theme;
        }
        public void SetExitOption(bool exitOption)
        {
            exitWhenClosedMainWindow = exitOption;
        }
        public void SetHotKeyEnabled(bool hotkeyEnabled)
        {
            this.hotkeyEnabled = hotkeyEnabled;
        }

        public void SetTheme(string theme)
        {
            this.theme = theme;
        }
    }
}
