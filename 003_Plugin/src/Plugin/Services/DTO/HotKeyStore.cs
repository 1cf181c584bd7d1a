/*
 * Serializable hotkey settings: HotKey holds a key plus modifier combination, and
 * HotKeySettingItem pairs one with an id and a display name. The JSON names are put on the private
 * fields while the public properties carry JsonIgnore, so each value is written once, under the
 * field's name.
 */
using Newtonsoft.Json;
using Plugin.Abstract.Setting;
using System.Windows.Input;

namespace Plugin.Services.DTO
{

    public class HotKey : IHotKey
    {
        [JsonProperty("key")]
        private Key key;
        [JsonProperty("modifiers")]
        private ModifierKeys modifiers;

        private HotKey()
        {
        }

        public HotKey(Key key, ModifierKeys modifiers = ModifierKeys.None)
        {
            this.key = key;
            this.modifiers = modifiers;
        }

        [JsonIgnore]
        public Key Key
        {
            set { key = value; }
            get
            {
                return key;
            }
        }
        [JsonIgnore]
        public ModifierKeys Modifiers
        {
            set { modifiers = value; }
            get
            {
                return modifiers;
            }
        }
        [JsonIgnore]
        public string DisplayString
        {
            get
            {
                return null;
            }
        }
    }
    public class HotKeySettingItem : IHotKeyItem
    {
        [JsonProperty("Id")]
        protected string id;
        [JsonProperty("Name")]
        protected string Name;
        [JsonProperty("HotKey")]
        protected HotKey HotKey;

        public HotKeySettingItem(string id, string name, HotKey hotKey)
        {
            this.id = id;
            this.Name = name;
            this.HotKey = hotKey;
        }
        string IHotKeyItem.Id => id;

        string IHotKeyItem.Name
        {
            get
            {
                return Name;
            }
        }

        IHotKey IHotKeyItem.HotKey
        {
            get
            {
                return HotKey;
            }
        }

        /// <summary>
        /// Copies the other item's key and modifiers into a fresh HotKey, so later changes to that
        /// object do not reach this one; a missing hotkey becomes Key.None with no modifiers. The
        /// id is left unchanged.
        /// </summary>
        public void Update(IHotKeyItem hotKeyItem)
        {
            var hotKey = hotKeyItem.HotKey == null
                ? new HotKey(Key.None, ModifierKeys.None)
                : hotKeyItem.HotKey;
            HotKey = new HotKey(hotKey.Key, hotKey.Modifiers);
            this.Name = hotKeyItem.Name;
        }
    }
}
