/*
 * A setting made of an on/off flag and a typed value. Each setter goes through
 * SettingBase.SetValue with save enabled, so every edit raises PropertyApplied; the ApplySetting
 * override does nothing. Load copies another setting in without applying it.
 */
using Plugin.Abstract.Setting;
using System.Reflection;

namespace Plugin.UI.ViewModels
{
    using Calabash.Common;

    public class EnableWithVauleSetting<T> : SettingBase, IEnableWithVauleSetting<T>
    {
        protected bool isEnabled;
        protected T currentValue;

        public EnableWithVauleSetting(bool isEnabled, T value)
        {
            this.isEnabled = isEnabled;
            this.currentValue = value;
        }

        [Obfuscation(Exclude = true)]
        public bool IsEnabled
        {
            get => this.isEnabled;
            set => this.SetValue(ref this.isEnabled, value, nameof(this.IsEnabled));
        }

        [Obfuscation(Exclude = true)]
        public T Value
        {
            get => currentValue;
            set => this.SetValue(ref currentValue, value, nameof(this.Value));
        }

        /// <summary>
        /// A null setting leaves the current values unchanged. The copies use save: false, so
        /// nothing is applied, but their notifications still mark the object dirty, which is why
        /// _changed is cleared afterwards.
        /// </summary>
        public void Load(IEnableWithVauleSetting<T> setting)
        {
            if (setting == null)
            {
                return;
            }
            this.SetValue(ref this.isEnabled, setting.IsEnabled, nameof(this.IsEnabled), save: false);
            this.SetValue(ref this.currentValue, setting.Value, nameof(this.Value), save: false);
            this._changed = false;
        }

        protected override void ApplySetting(object parameter)
        {
        }
    }
}
