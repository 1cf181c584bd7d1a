/*
 * Stores the hotkey settings in a local file as a list of HotKeySettingItem and exposes them
 * through IHotKeySettingProvider. The settings are loaded in the constructor, and the ready event
 * is set once LoadSetting returns. Apply replaces the whole list, raises SettingChanged so
 * registors re-register, and writes the file only when asked to.
 */
using Calabash.Common;
using Newtonsoft.Json;
using Plugin.Abstract;
using Plugin.Abstract.Services.HotKeys;
using Plugin.Abstract.Setting;
using Plugin.Purchase;
using Plugin.Services.DTO;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services.Hotkeys
{
    [Inject(LifetimeType.Singleton)]
    public class DefaultSettingProvider : LocalSettingProvider<IEnumerable<IHotKeyItem>>, IHotKeySettingProvider
    {
        /// <summary>
        /// A manual-reset event that nothing here resets, so once it is set, every wait returns at
        /// once.
        /// </summary>
        ManualResetEvent hotkeySettingReady = new ManualResetEvent(false);
        public DefaultSettingProvider(
            ILoggerProvider loggerProvider,
            Calabash.Common.IAppConfigure appConfigure,
            ISerializableService serializableService) : base(loggerProvider.GetLogger("DefaultHotkeySettingProvider"), appConfigure, serializableService)
        {
            LoadSetting();
            hotkeySettingReady.Set();
        }

        bool IHotKeySettingProvider.IsReady()
        {
            // A zero timeout checks the state without blocking.
            return hotkeySettingReady.WaitOne(0);
        }

        protected override async Task<IEnumerable<IHotKeyItem>> LoadSettingFromFile()
        {
            // Loads into the concrete HotKeySettingItem list, giving the file contents a concrete
            // type to be read into.
            return await LoadFile<List<HotKeySettingItem>>();
        }

        bool IHotKeySettingProvider.WaitReady(TimeSpan? timeSpan)
        {
            // A null timeout waits with no limit.
            if (!timeSpan.HasValue)
                return hotkeySettingReady.WaitOne();
            return hotkeySettingReady.WaitOne(timeSpan.Value);
        }

        public void Apply(IEnumerable<IHotKeyItem> hotKeys, bool save = false)
        {
            List<HotKeySettingItem> newItems = new List<HotKeySettingItem>();
            if (hotKeys != null)
            {
                foreach (var item in hotKeys)
                {
                    // Each item is copied into new objects, so later changes to the caller's items
                    // do not alter the stored settings; an item without a hotkey keeps a null
                    // hotkey.
                    HotKey hotKey = null;
                    if (item.HotKey != null)
                    {
                        hotKey = new HotKey(item.HotKey.Key, item.HotKey.Modifiers);
                    }
                    newItems.Add(new HotKeySettingItem(item.Id, item.Name, hotKey));
                }
            }
            setting = newItems;
            // Raised with a null sender and null args, before any save, so listeners rebuild from
            // the new list first.
            SettingChanged?.Invoke(null, null);

            if (save)
                Save();

        }

        protected override string GetFileName()
        {
            return "hotkey.default.yc";
        }

        public override IEnumerable<IHotKeyItem> GetDefaultSetting()
        {
            // The default is an empty list, which registers no hotkeys.
            return new List<HotKeySettingItem>();
        }
        IEnumerable<IHotKeyItem> IHotKeySettingProvider.HotKeys { get =>  setting; }
        public event EventHandler SettingChanged;
    }
}
