using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Landezo.ViewModel
{
    /// <summary>
    /// Base of the models and devices: a property bag behind GetValue/SetValue that raises
    /// PropertyChanged when a stored value changes. An unset property reads as null. Setting an
    /// object (not a value or string) to itself raises it too: callers write "X = X" to announce
    /// that the contents of X changed.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected object GetValue([CallerMemberName] string propertyName = null)
        {
            lock (_values)
            {
                object value;
                return _values.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        protected void SetValue(object value, [CallerMemberName] string propertyName = null)
        {
            lock (_values)
            {
                object old;
                if (_values.TryGetValue(propertyName, out old) && Equals(old, value) && (value == null || value is ValueType || value is string))
                    return;
                _values[propertyName] = value;
            }
            OnPropertyChanged(propertyName);
        }

        /// <summary>Forgets every stored value, so each property reads as unset, and tells the listeners.</summary>
        protected void ClearValues()
        {
            lock (_values)
                _values.Clear();
            OnPropertyChanged(null);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Dispose()
        {
            PropertyChanged = null;
        }
    }
}
