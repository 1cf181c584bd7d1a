/*
 * Data shapes for users, hotkeys, system settings, templates and logs, all read-only, plus
 * IAppSetting and IFullSetting. A setting service applies an IAppSetting part and merges it into
 * its IFullSetting with Set.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Plugin.Abstract.Setting
{
    public interface IUser
    {
        string Id { get; }
        string Name { get; }
        string PhoneNumber { get; }
        string Avatar { get; }
        string Token { get; }
        string RefreshToken { get; }
        int Expire { get; }
    }

    public interface IHotKey
    {
        Key Key { get; }
        ModifierKeys Modifiers { get; }
        /// <summary>
        /// KeyExtensions can render the parts: Control|Shift with Key.D5 gives "Ctrl + Shift" and
        /// "5", and NumPad5 gives "Num 5".
        /// </summary>
        string DisplayString { get; }
    }

    public interface IHotKeyItem
    {
        string Id { get; }
        string Name { get; }
        IHotKey HotKey { get; }
    }

    public interface ISysSetting
    {
        /// <summary>
        /// Nullable, so an unset value can be told apart from an explicit false.
        /// </summary>
        bool? ExitWhenClosedMainWindow { get; }
        bool? HotkeyEnabled { get; }
        string Theme { get; }
    }

    public interface IEnableWithVauleSetting<T>
    {
        bool IsEnabled { get; }
        T Value { get; }
    }

    public interface ITemplateSize
    {
        int Width { get; }
        int Height { get; }
    }

    public interface ITemplate
    {
        string Id { get; }
        string Name { get; }
        bool Online { get; }
        string Preview { get; }
        string Url { get; }
        /// <summary>
        /// The size a template starts at. ITemplateConfiguation gives the MaxSize and MinSize
        /// bounds.
        /// </summary>
        ITemplateSize DefaultSize { get; }
        double Opacity { get; }
        string Type { get; }
    }

    public interface ITemplateCategory
    {
        string Id { get; }
        string Name { get; }
        IEnumerable<string> TemplateList { get; }
    }

    /// <summary>
    /// A setting payload that a setting service applies.
    /// </summary>
    public interface IAppSetting
    {
    }

    /// <summary>
    /// The whole setting of a setting service; Set takes in one applied part.
    /// </summary>
    public interface IFullSetting
    {
        void Set(IAppSetting setting);
    }

    /// <summary>
    /// One applied part: the chosen template with its size and opacity.
    /// </summary>
    public interface ITemplateSetting : IAppSetting
    {
        string TemplateId { get; }
        ITemplateSize Size { get; }
        double Opacity { get; }
    }

    public interface IDefaultTemplateSetting : ITemplateSetting
    {
    }

    /// <summary>
    /// One log line.
    /// </summary>
    public interface IAppLog
    {
        /// <summary>
        /// Plugin.Abstract.ViewModels has an IAppLog of its own, so code importing both namespaces
        /// must qualify this one as Setting.IAppLog.
        /// </summary>
        string Type { get; }
        string Content { get; }
    }
}
