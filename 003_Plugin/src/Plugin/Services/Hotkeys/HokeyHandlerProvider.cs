/*
 * Picks, from all injected hotkey handlers, the first whose RegistName equals the requested name.
 * It returns null when none matches, and a later handler with the same name is never reached.
 */
using Calabash.Common;
using Plugin.Abstract.Services.HotKeys;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Services.Hotkeys
{
    [Inject(LifetimeType.Singleton)]

    internal class HokeyHandlerProvider : IHotKeyHandlerProvider
    {
        private readonly IEnumerable<IHotKeyHanlder> hotKeyHanlders;

        public HokeyHandlerProvider(IEnumerable<IHotKeyHanlder> hotKeyHanlders)
        {
            this.hotKeyHanlders = hotKeyHanlders;
        }
        public IHotKeyHanlder GetHandlerByRegisterName(string name)
        {
            return this.hotKeyHanlders?.FirstOrDefault(t => t.RegistName == name);
        }
    }
}
