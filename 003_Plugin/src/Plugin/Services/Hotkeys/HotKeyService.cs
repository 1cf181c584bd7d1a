/*
 * Switches all hotkey registrars together. Setting IsEnabled stores the flag, copies it to each
 * injected registrar, saves it as the start-up choice through the system setting service, and then
 * raises EnableStageChanged with the new value. RemoveAll passes the call on to each registrar.
 */
using Calabash.Common;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.HotKeys;
using System;
using System.Collections.Generic;

namespace Plugin.Services.Hotkeys
{
    /// <summary>
    /// Switches every hotkey registrar on or off together, and keeps the choice for the next start.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class HotKeyService : IHotKeyService
    {
        private readonly IEnumerable<IHotKeyRegistor> registors;
        private readonly ISysSettingService sysSettingService;
        /// <summary>
        /// Starts false. The constructor does not read the saved start-up choice, so this field
        /// changes only through the setter.
        /// </summary>
        private bool isEnabled;

        public HotKeyService(IEnumerable<IHotKeyRegistor> registors, ISysSettingService sysSettingService)
        {
            this.registors = registors;
            this.sysSettingService = sysSettingService;
        }

        public event Action<bool> EnableStageChanged;

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                // The field is set before the registrars and the event, so an EnableStageChanged
                // handler that reads IsEnabled sees the new value.
                isEnabled = value;
                foreach (var registor in registors)
                {
                    registor.IsEnabled = value;
                }
                // Nothing compares the new value with the old one, so setting the same value saves
                // it again and raises the event again.
                sysSettingService.SetHotKeyEnabledWhenStart(value);
                EnableStageChanged?.Invoke(value);
            }
        }

        public void RemoveAll()
        {
            foreach (var registor in registors)
            {
                registor.RemoveAll();
            }
        }
    }
}
