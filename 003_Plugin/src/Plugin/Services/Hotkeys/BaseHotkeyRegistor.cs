/*
 * Connects hotkey settings to a hotkey provider. It registers one provider hotkey per configured
 * item, records each registered name, and sends each press to the handler whose RegistName equals
 * this registor's Name before raising OnHotKey. When the setting provider reports a change, all
 * registrations are dropped and redone from the new settings. registerHistory is the shared record
 * of what the provider holds for this registor: Regist, Remove and RemoveAll keep it in step with
 * the provider, and HotkeyHandler ignores any name not in it.
 */
using Calabash.Common;
using Plugin.Abstract;
using Plugin.Abstract.Services.HotKeys;
using Plugin.Abstract.Setting;
using Plugin.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Plugin.Services.Hotkeys
{
    public abstract class BaseHotkeyRegistor : IHotKeyRegistor
    {
        protected readonly ILogger logger;
        protected readonly IHotKeySettingProvider hotKeySettingProvider;
        protected readonly IHotKeyProvider hotKeyProvider;
        private readonly IHotKeyHandlerProvider handlerProvider;

        /// <summary>
        /// A name is added only after a successful registration and is removed together with its
        /// provider entry.
        /// </summary>
        protected readonly List<string> registerHistory = new List<string>();
        protected bool isEnable = true;

        public BaseHotkeyRegistor(ILogger logger
            ,IHotKeyProvider hotKeyProvider
            , IHotKeyHandlerProvider HandlerProvider
            , IHotKeySettingProvider hotKeySettingProvider)
        {
            this.logger = logger;
            this.hotKeySettingProvider = hotKeySettingProvider;
            this.hotKeyProvider = hotKeyProvider;

            this.handlerProvider = HandlerProvider;
            // With no setting provider, settings changes never trigger re-registration.
            if (this.hotKeySettingProvider != null)
            {
                this.hotKeySettingProvider.SettingChanged += HotKeySettingProvider_SettingChanged;
            }
        }

        /// <summary>
        /// Every settings change drops all registrations and, while enabled, registers them again,
        /// on the UI dispatcher when one exists.
        /// </summary>
        private void HotKeySettingProvider_SettingChanged(object sender, EventArgs e)
        {
            Action reRegistAll = () => 
            {
                RemoveAll();
                if (isEnable)
                    RegistAll();
            };

            // Invoke runs the work synchronously on the UI thread, so the registrations are
            // rebuilt before the change notification returns; with no current application it runs
            // on the caller's thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null)
                dispatcher.Invoke(() => { reRegistAll(); });
            else
                reRegistAll();

        }

        public abstract string Name { get; }

        public event EventHandler<string> OnHotKey;

        public virtual bool IsEnabled
        {
            set
            {
                RemoveAll();
                if (value)
                    RegistAll();
                // The flag is stored after registering; a settings change registers hotkeys again
                // only while it is true.
                isEnable = value;
            }
            get
            {
                return isEnable;
            }
        }

        public virtual bool ExistedHotKey(IHotKeyItem item, out IHotKeyItem existedItem)
        {
            existedItem = null;
            if (item == null)
                return false;
            if (item.HotKey == null)
                return false;
            var source = hotKeySettingProvider.HotKeys;
            return TryGetExistedHotKeyItem(source, item, out existedItem);
        }

        /// <summary>
        /// Scans the source for another item, one with a different Id, that uses the same key and
        /// modifiers; items whose key is None never count as taken. For example, checking an item
        /// set to Ctrl+F1 against a list that holds a different item set to Ctrl+F1 returns true
        /// with that item. The first such item wins, and the caller must pass an item whose HotKey
        /// is not null.
        /// </summary>
        protected bool TryGetExistedHotKeyItem(IEnumerable<IHotKeyItem> source, IHotKeyItem item, out IHotKeyItem existedItem)
        {
            existedItem = null;
            var hotkey = item.HotKey;
            if (source != null)
            {
                foreach (var t in source)
                {
                    if (t.Id == item.Id)
                        continue;
                    var targetHotKey = t.HotKey;
                    if (targetHotKey != null
                        && targetHotKey.Key != System.Windows.Input.Key.None
                        && targetHotKey.Key == hotkey.Key
                        && targetHotKey.Modifiers == hotkey.Modifiers)
                    {
                        existedItem = t;
                        return true;
                    }
                }
            }
            return false;
        }

        protected void RaiseHotKey(string name)
        {
            OnHotKey?.Invoke(this, name);
        }

        /// <summary>
        /// The same name serves as the provider registration key and as the value passed to
        /// handlers. By default it is the item's Id, so an override changes both.
        /// </summary>
        public virtual string GetHotKeyName(IHotKeyItem item)
        {
            return item.Id;
        }

        public void Regist(IHotKeyItem item)
        {
            var registerName = GetHotKeyName(item);
            try
            {
                // A name already in the history is skipped, so calling Regist twice, or RegistAll
                // over existing registrations, does not register duplicates. If registration
                // throws, the error is logged and the name is not recorded.
                if (!registerHistory.Contains(registerName))
                {
                    if (RegistHandler(item))
                        registerHistory.Add(registerName);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Register {registerName} err. {ex.Message}");
            }
        }

        bool RegistHandler(IHotKeyItem item)
        {
            // Items with no hotkey or with Key.None are not registered and return false, so they
            // never enter the history.
            if (item != null && item.HotKey != null && item.HotKey.Key != System.Windows.Input.Key.None)
            {
                var registerName = GetHotKeyName(item);
                var modifiers = item.HotKey.Modifiers;
                var key = item.HotKey.Key;
                hotKeyProvider.Registry(registerName, key, modifiers, HotkeyHandler);
                return true;
            }
            return false;
        }

        protected virtual IHotKeyHanlder GetHotKeyHandler()
        {
            return handlerProvider.GetHandlerByRegisterName(Name);
        }
        protected virtual void HotkeyHandler(object sender, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                    return;

                // Presses for names that are no longer in the history, such as after Remove, are
                // dropped.
                if (!registerHistory.Any(t => t == name))
                    return;
                // The handler is chosen by this registor's Name, not by the hotkey name; the
                // hotkey name then picks the action inside that handler.
                GetHotKeyHandler()?.Excute(name);
                RaiseHotKey(name);
            }
            catch (Exception ex)
            {
                logger.Error("hotkey handler err.msg " + ex.Message);
            }
        }

        public virtual void RegistAll()
        {
            var hotkeys = this.hotKeySettingProvider.HotKeys;
            if (hotkeys == null)
                return;
            foreach (var hotkey in hotkeys)
            {
                Regist(hotkey);
            }
        }

        public void Remove(IHotKeyItem item)
        {
            var name = GetHotKeyName(item);
            // Only names this registor recorded are removed from the provider.
            if(registerHistory.Contains(name))
            {
                registerHistory.Remove(name);
                this.hotKeyProvider.Remove(name);
            }
        }

        public void RemoveAll()
        {
            foreach (var name in registerHistory)
            {
                this.hotKeyProvider.Remove(name);
            }
            // The list is cleared after the loop, since removing entries while enumerating it
            // would throw.
            registerHistory.Clear();
        }
    }
}
