/*
 * Hotkey contracts in layers: IHotKeyProvider binds key combinations to names at system level,
 * registrars and handlers act on IHotKeyItem entries, and the setting provider supplies those
 * entries and signals changes.
 */
using Plugin.Abstract.Setting;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Plugin.Abstract.Services.HotKeys
{
    public interface IHotKeyRegistor
    {
        string Name { get; }
        event EventHandler<string> OnHotKey;
        bool IsEnabled { get; set; }
        /// <summary>
        /// The out parameter returns the item already holding the same combination when the result
        /// is true.
        /// </summary>
        bool ExistedHotKey(IHotKeyItem item, out IHotKeyItem existedItem);
        string GetHotKeyName(IHotKeyItem item);
        void Regist(IHotKeyItem item);
        void RegistAll();
        void Remove(IHotKeyItem item);
        void RemoveAll();
    }

    /// <summary>
    /// System-wide hotkeys: the handler gets the name the hotkey was registered under.
    /// </summary>
    public interface IHotKeyProvider
    {
        /// <summary>
        /// In HotKeyProvider, a name that is already registered loses its old hotkey first. The
        /// result is false when Windows refuses the combination.
        /// </summary>
        bool Registry(string name, Key key, ModifierKeys modifiers, EventHandler<string> handler);
        void Remove(string name);
    }

    public interface IHotKeyHandlerProvider
    {
        IHotKeyHanlder GetHandlerByRegisterName(string name);
    }

    public interface IHotKeyHanlder
    {
        string RegistName { get; }
        void Excute(string name);
        void Regist();
    }

    public interface IHotKeySettingProvider
    {
        IEnumerable<IHotKeyItem> HotKeys { get; }
        event EventHandler SettingChanged;
        bool IsReady();
        bool WaitReady(TimeSpan? timeSpan = null);
        /// <summary>
        /// save defaults to false here, so applying hotkeys does not persist them unless asked.
        /// </summary>
        void Apply(IEnumerable<IHotKeyItem> hotKeys, bool save = false);
    }

    public interface IHotKeyService
    {
        bool IsEnabled { get; set; }
        event Action<bool> EnableStageChanged;
        void RemoveAll();
    }
}
