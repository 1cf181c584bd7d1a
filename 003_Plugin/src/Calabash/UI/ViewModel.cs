/*
 * Base view model that raises PropertyChanged for a named property and makes Dispose run only
 * once.
 */
using System;
using System.ComponentModel;
using Calabash.UI.Common;

namespace Calabash.UI
{
    public abstract class ViewModel : INotifyPropertyChanged, IViewModel, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool Disposed { get; private set; }

        protected void TriggerPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            if (Disposed) return;
            // The flag is set before the overridable Dispose(bool) runs, so a second call returns
            // at once even if an override threw.
            Disposed = true;
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
