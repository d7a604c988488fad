/*
 * Gives view models change notification: SetProperty stores a new value and raises PropertyChanged
 * only when it differs from the old one, and returns whether it changed. The property name comes
 * from the caller through CallerMemberName.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GifClient.ViewModels
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // The static object.Equals also compares nulls, so setting null over null reports no
            // change and raises no event.
            if (Equals(storage, value)) return false;
            storage = value;
            this.RaisePropertyChanged(propertyName);
            return true;
        }
        protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value)) return false;
            storage = value;
            // The callback runs after the store and before the event, so handlers already see its
            // effects.
            onChanged?.Invoke();
            this.RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            this.PropertyChanged?.Invoke(this, args);
        }
    }
}
