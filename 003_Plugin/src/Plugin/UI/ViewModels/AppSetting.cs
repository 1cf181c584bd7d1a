using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{
    using Calabash.UI;
    using Plugin.Abstract.ViewModels;

    /// <summary>
    /// Base for settings view models. Any property change other than Changed itself marks the
    /// object dirty, and this exclusion keeps the Changed notification from re-entering the
    /// handler. SetValue can also apply a change immediately: it raises PropertyApplied and passes
    /// the new value to ApplySetting.
    /// </summary>
    public abstract class SettingBase : ViewModel
    {
        protected SettingBase()
        {
            this.PropertyChanged += OnPropertyChanged;
        }

        protected bool _changed;

        /// <summary>
        /// With save true, the property notification first marks the object dirty, then
        /// PropertyApplied fires, then ApplySetting receives a TriggerPropertyOption carrying the
        /// value and the property name. An empty name skips the notification but still applies the
        /// change.
        /// </summary>
        protected void SetValue<T>(ref T target, T value, string triggerPropertyName = "", bool save = true)
        {
            target = value;
            if (!string.IsNullOrEmpty(triggerPropertyName))
            {
                this.TriggerPropertyChanged(triggerPropertyName);
            }
            if (save)
            {
                this.TriggerApplied(triggerPropertyName);
                this.ApplySetting(new TriggerPropertyOption<T>(value, triggerPropertyName));
            }
        }


        [Obfuscation(Exclude = true)]
        public bool Changed => this._changed;

        public event EventHandler<string> PropertyApplied;

        protected abstract void ApplySetting(object parameter);

        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Disposed objects are no longer marked dirty.
            if (e.PropertyName != nameof(this.Changed) && !Disposed)
            {
                _changed = true;
                this.TriggerPropertyChanged(nameof(Changed));
            }
        }

        public void TriggerApplied(string propertyName = null)
        {
            this.PropertyApplied?.Invoke(this, propertyName ?? "");
        }

    }

    public class TriggerPropertyOption<T>
    {

        public TriggerPropertyOption(T newValue, string propertyName)
        {
            this.NewValue = newValue;
            this.PropertyName = propertyName;
        }

        public T NewValue { get; }
        public string PropertyName { get; }
    }

    public abstract class AppSetting : SettingBase, IAppSetting
    {
        protected AppSetting() : base()
        {
            Apply = new CalabashCommand(ApplyHandler);
        }

        /// <summary>
        /// The command parameter goes to ApplySetting unchanged. The dirty flag is cleared only if
        /// applying succeeds. Otherwise the exception message is shown and Changed stays true.
        /// </summary>
        private void ApplyHandler(object parameter)
        {
            try
            {
                this.ApplySetting(parameter);
                _changed = false;
                this.TriggerPropertyChanged(nameof(Changed));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 应用设置
        /// </summary>
        [Obfuscation(Exclude = true)]
        public ICommand Apply { get; }

        /// <summary>
        /// The default implementation reports that loading is done. Subclasses can override it.
        /// </summary>
        public virtual bool WaitLoading()
        {
            return true;
        }
    }
}
