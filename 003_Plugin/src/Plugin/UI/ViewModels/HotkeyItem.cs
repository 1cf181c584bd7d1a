/*
 * Settings entry that pairs an id and display name with an IHotKey. The constructor assigns the
 * fields directly, while the property setters go through the base SetValue. ApplySetting is an
 * empty override.
 */
using Plugin.Abstract.Setting;
using System.Reflection;

namespace Plugin.UI.ViewModels
{
    public class HotkeyItem : AppSetting, IHotKeyItem
    {
        protected string id;
        protected string name;
        protected IHotKey hotkey;

        public HotkeyItem(string id, string name, IHotKey hotKey)
        {
            // Direct field writes here bypass SetValue during construction.
            this.id = id;
            this.name = name;
            this.hotkey = hotKey;
        }
        [Obfuscation(Exclude = true)]
        public string Id
        {
            get => id;
            set => SetValue(ref id, value);
        }
        [Obfuscation(Exclude = true)]
        public string Name
        {
            get => name;
            set => SetValue(ref name, value);
        }
        [Obfuscation(Exclude = true)]
        public IHotKey HotKey
        {
            get => hotkey;
            set => SetValue(ref hotkey, value);
        }

        protected override void ApplySetting(object parameter)
        {
            
        }
    }
}
