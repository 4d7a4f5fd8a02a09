using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Landezo.ViewModel
{
    /// <summary>
    /// An ObservableCollection that other threads (update, TCP scan, USB watcher) change while the
    /// UI binds to it: a change made on another thread runs on the SynchronizationContext the
    /// collection was created on, so its events reach the UI there; where there is none it runs at once.
    /// </summary>
    public class MtObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        private void Run(Action change)
        {
            if (_context == null || _context == SynchronizationContext.Current)
                change();
            else
                _context.Send(_ => change(), null);
        }

        protected override void InsertItem(int index, T item)
        {
            Run(() => base.InsertItem(index, item));
        }

        protected override void RemoveItem(int index)
        {
            Run(() => base.RemoveItem(index));
        }

        protected override void SetItem(int index, T item)
        {
            Run(() => base.SetItem(index, item));
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            Run(() => base.MoveItem(oldIndex, newIndex));
        }

        protected override void ClearItems()
        {
            Run(() => base.ClearItems());
        }
    }
}
