/*
 * Keeps a map from each name to its Win32 hotkey id and handler. Registry assigns an id and
 * registers the combination against one message-only window, WndProc maps an incoming WM_HOTKEY id
 * back to its name, and Remove and Dispose unregister. No window exists until the first Registry
 * call.
 */
using Calabash.Common;
using Plugin.Abstract.Services.HotKeys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Plugin.Services.Hotkeys
{
    /// <summary>
    /// System-wide hotkeys registered with RegisterHotKey on a message-only window, which is
    /// created on the thread of the first registration. WM_HOTKEY calls the handler with the name.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class HotKeyProvider : IHotKeyProvider, IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_NOREPEAT = 0x4000;
        private readonly ILogger logger;
        /// <summary>
        /// The id is what Windows returns in WM_HOTKEY's wParam.
        /// </summary>
        private readonly Dictionary<string, (int id, EventHandler<string> handler)> hotkeys = new Dictionary<string, (int, EventHandler<string>)>();
        private HwndSource source;
        /// <summary>
        /// Ids start at 1, grow with each registration, and are never reused: registering "a" twice
        /// gives 1 and then 2.
        /// </summary>
        private int lastId;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public HotKeyProvider(ILoggerProvider loggerProvider)
        {
            logger = loggerProvider.GetLogger(nameof(HotKeyProvider));
        }

        /// <summary>
        /// A name registered again replaces its earlier hotkey. ModifierKeys has the Win32 MOD_*
        /// values.
        /// </summary>
        public bool Registry(string name, Key key, ModifierKeys modifiers, EventHandler<string> handler)
        {
            // Because removal comes first, a failed re-registration leaves the name with no hotkey
            // at all.
            Remove(name);
            if (source == null)
            {
                // HWND_MESSAGE (-3) as parent makes a message-only window.
                source = new HwndSource(new HwndSourceParameters(nameof(HotKeyProvider)) { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
                source.AddHook(WndProc);
            }
            var id = ++lastId;
            // MOD_NOREPEAT stops a held combination from firing repeatedly. Registration fails
            // when, for example, another program already holds the same combination.
            if (!RegisterHotKey(source.Handle, id, (uint)modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                // This code is valid because the import sets SetLastError.
                logger.Error($"register hotkey {name} err. code {Marshal.GetLastWin32Error()}");
                return false;
            }
            hotkeys[name] = (id, handler);
            return true;
        }

        public void Remove(string name)
        {
            // Null or unknown names do nothing. An entry exists only after source was created, so
            // source is set whenever Remove reaches the unregister call.
            if (name != null && hotkeys.Remove(name, out var item))
            {
                UnregisterHotKey(source.Handle, item.id);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                // A linear search over the map by id. An unknown id leaves handled false, so the
                // message passes on.
                var item = hotkeys.FirstOrDefault(t => t.Value.id == wParam.ToInt32());
                if (item.Key != null)
                {
                    handled = true;
                    item.Value.handler?.Invoke(this, item.Key);
                }
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            // The keys are copied first because Remove changes the dictionary, and changing it
            // while enumerating it would throw.
            foreach (var name in hotkeys.Keys.ToList())
            {
                Remove(name);
            }
            source?.Dispose();
        }
    }
}
