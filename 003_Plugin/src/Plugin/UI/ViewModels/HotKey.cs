/*
 * A hot key as a key plus modifier keys, with a readable form built from the shared key-to-text
 * extensions. The parameterless constructor leaves both parts at None.
 */
using Calabash.UI;
using Plugin.Abstract.Setting;
using Plugin.Common;
using System.Reflection;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{
    public class HotKey : ViewModel, IHotKey
    {
        public HotKey()
        {

        }

        public HotKey(Key key, ModifierKeys modifiers)
        {
            this.Key = key;
            this.Modifiers = modifiers;
        }

        [Obfuscation(Exclude = true)]
        public Key Key { get; set; }

        [Obfuscation(Exclude = true)]
        public ModifierKeys Modifiers { get; set; }

        /// <summary>
        /// Built again on every read, and ToString returns the same text.
        /// </summary>
        public string DisplayString => this.GetDisplayString();

        public override string ToString()
        {
            return this.GetDisplayString();
        }

        /// <summary>
        /// Gives the modifier text, then " + " only if there was modifier text, then the key text.
        /// With both parts None the result is an empty string.
        /// </summary>
        private string GetDisplayString()
        {
            string str = "";
            if (this.Modifiers != ModifierKeys.None)
            {
                str += this.Modifiers.GetModifierKeysString();
            }
            if (this.Key != Key.None)
            {
                if (!string.IsNullOrEmpty(str))
                {
                    str += " + ";
                }
                str += this.Key.GetKeyString();
            }
            return str;
        }

    }
}
