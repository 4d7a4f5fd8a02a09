/*
 * Keeps IndexEntry items in an MtObservableCollection and looks them up by Index or by Value with
 * linear scans; MaxItems is set once by the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Landezo.ViewModel;

namespace Landezo.Utils
{
    public class IndexList : MtObservableCollection<IndexEntry>
    {
        public int MaxItems { get; private set; }

        public IndexList(int maxItems)
        {
            MaxItems = maxItems;
        }

        /// <summary>
        /// Returns the first entry with that index; several entries may share one index, which
        /// CountIndex reports.
        /// </summary>
        public IndexEntry GetByIndex(int index)
        {
            foreach (var e in this)
            {
                if (e.Index == index)
                    return e;
            }
            return null;
        }

        public int CountIndex(int index)
        {
            var count = 0;
            foreach (var e in this)
            {
                if (e.Index == index)
                    count++;
            }
            return count;
        }

        public bool ContainsIndex(int index)
        {
            return GetByIndex(index) != null;
        }

        public IndexEntry GetByValue(object value)
        {
            foreach (var e in this)
            {
                // Calls Equals on the stored Value, so reaching an entry whose Value is null
                // throws here.
                if (e.Value.Equals(value))
                    return e;
            }
            return null;
        }

        public bool ContainsValue(object value)
        {
            return GetByValue(value) != null;
        }
    }

    public class IndexEntry : ViewModelBase
    {
        public int Index { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// Index and Value are plain auto-properties that raise nothing on their own, so bindings
        /// see a change only after this is called.
        /// </summary>
        public void FirePropertyChanged()
        {
            OnPropertyChanged("Value");
            OnPropertyChanged("Index");
        }
    }


}
