/*
 * Shared plugin helpers: a JSON converter base, environment variable names, fixed user-facing
 * message texts, a mutable resource dictionary, and the ITheme implementation.
 */
using Newtonsoft.Json;
using Plugin.Abstract;
using System.Collections.Generic;

namespace Plugin.Common
{
    /// <summary>
    /// Base of the converters that settings add to their JsonSerializerSettings.
    /// </summary>
    public abstract class AbstractConverter : JsonConverter
    {
    }

    /// <summary>
    /// Names of the environment variables that change the defaults.
    /// </summary>
    public static class EnviormentVariableKeys
    {
        public const string HotkeyDefaultEnabled = "PLUGIN_HOTKEY_DEFAULT_ENABLED";
        public const string DefaultTheme = "PLUGIN_DEFAULT_THEME";
        public const string LogDefaultShow = "PLUGIN_LOG_DEFAULT_SHOW";
    }

    public static class GlobalStaticResources
    {
        public static string LogoutFromObsPlus = "请在OBSPLUS中退出登录";
        public static string EnsureLogout = "确定要退出登录吗？";
        public static string HotKeyDisableWarning = "快捷键已关闭，快捷键将不再生效";
        public static string LoginBeforeOperation = "请先登录后再进行此操作";
        /// <summary>
        /// {0} is a placeholder filled through string.Format with the new state.
        /// </summary>
        public static string HotKeyStateChangedInfomation = "快捷键已{0}";
    }

    /// <summary>
    /// Dictionary already implements IReadOnlyDictionary, so IResource needs no added members.
    /// Writers fill it as a Dictionary and readers see it read-only.
    /// </summary>
    public class Resource : Dictionary<string, object>, IResource
    {
    }

    public class AppTheme : ITheme
    {
        /// <summary>
        /// Name and Path are set once here and cannot change afterwards.
        /// </summary>
        public AppTheme(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
    }
}
