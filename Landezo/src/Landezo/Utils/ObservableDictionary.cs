/*
 * Extends Dictionary so that Add and Remove raise CollectionChanged and the indexer setter raises
 * PropertyChanged named after the key. These members hide the base ones with new, so code holding
 * the object as a Dictionary or IDictionary calls the base versions and no event fires.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Landezo.Utils
{
    public class ObservableDictionary<TKey, TValue> :
      Dictionary<TKey, TValue>, INotifyPropertyChanged,
      INotifyCollectionChanged
    {
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Starting with an empty delegate keeps the event non-null, so it can be raised without
        /// any subscriber.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion

        #region INotifyCollectionChanged Members

        public event NotifyCollectionChangedEventHandler CollectionChanged = delegate { };

        private void OnCollectionChanged(object sender,
          NotifyCollectionChangedAction action, object value, int index)
        {
            if (CollectionChanged != null)
            {
                var arg = new NotifyCollectionChangedEventArgs(action, value, index);
                CollectionChanged(sender, arg);
            }
        }

        private void OnCollectionChanged(object sender,
          NotifyCollectionChangedAction action, object value)
        {
            if (CollectionChanged != null)
            {
                var arg = new NotifyCollectionChangedEventArgs(action, value);
                CollectionChanged(sender, arg);
            }
        }

        /// <summary>
        /// Returns the key's position in Keys enumeration order by copying the keys to an array and
        /// scanning it; a key that is not present yields Count.
        /// </summary>
        private int Index(TKey key)
        {
            var cltn = Keys;
            var arr = new TKey[cltn.Count];
            cltn.CopyTo(arr, 0);
            int i;
            for (i = 0; i < arr.Length; i++)
            {
                if (arr[i].Equals(key))
                {
                    break;
                }
            }
            return i;
        }

        #endregion

        #region new Dictionary Members

        public new void Add(TKey key, TValue value)
        {
            base.Add(key, value);
            OnCollectionChanged(this, NotifyCollectionChangedAction.Add,
              new KeyValuePair<TKey, TValue>(key, value));
        }

        public new bool Remove(TKey key)
        {
            // Reads the value and index before removing. A missing key returns false.
            TValue value;
            if (!TryGetValue(key, out value))
            {
                return false;
            }
            // The position must be read before base.Remove, since the key is no longer in Keys
            // afterwards.
            var index = Index(key);
            var flg = base.Remove(key);
            if (flg)
            {
                OnCollectionChanged(this, NotifyCollectionChangedAction.Remove,
                  new KeyValuePair<TKey, TValue>(key, value), index);
            }
            return flg;
        }

        public new object this[TKey key]
        {
            get { return base[key]; }
            // The value is cast from object, so a wrong type throws InvalidCastException; a new
            // key added through this setter raises only PropertyChanged, never a CollectionChanged
            // Add.
            set
            {
                base[key] = (TValue)value;
                PropertyChanged(this, new PropertyChangedEventArgs(key.ToString()));
            }
        }

        #endregion
    }

}
