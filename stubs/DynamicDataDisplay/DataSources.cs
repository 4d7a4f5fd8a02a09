// Stand-in for DynamicDataDisplay's data sources (see ChartPlotter.cs): points read through mappings from any
// sequence, and a source that joins the X of one sequence with the Y of another.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource
    {
        IPointEnumerator GetEnumerator(Context context);
        event EventHandler DataChanged;
    }

    /// <summary>Walks the points of a source; GetCurrent sets the coordinates the source maps.</summary>
    public interface IPointEnumerator : IDisposable
    {
        bool MoveNext();
        void GetCurrent(ref Point p);
    }

    /// <summary>What the reader of a source shows: the visible rect and the output area.</summary>
    public class Context
    {
        public Rect VisibleRect { get; set; }
        public Rect Output { get; set; }

        public void ClearValues()
        {
            VisibleRect = Rect.Empty;
            Output = Rect.Empty;
        }
    }

    public class EnumerableDataSource<T> : IPointDataSource
    {
        private readonly IEnumerable<T> _data;
        private Func<T, double> _xMapping;
        private Func<T, double> _yMapping;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            _data = data;
        }

        public event EventHandler DataChanged;

        public void SetXMapping(Func<T, double> mapping) => _xMapping = mapping;
        public void SetYMapping(Func<T, double> mapping) => _yMapping = mapping;
        public void RaiseDataChanged() => DataChanged?.Invoke(this, EventArgs.Empty);

        public IPointEnumerator GetEnumerator(Context context) => new Enumerator(this);

        private sealed class Enumerator : IPointEnumerator
        {
            private readonly EnumerableDataSource<T> _source;
            private readonly IEnumerator<T> _items;

            public Enumerator(EnumerableDataSource<T> source)
            {
                _source = source;
                _items = source._data.GetEnumerator();
            }

            public bool MoveNext() => _items.MoveNext();

            public void GetCurrent(ref Point p)
            {
                if (_source._xMapping != null) p.X = _source._xMapping(_items.Current);
                if (_source._yMapping != null) p.Y = _source._yMapping(_items.Current);
            }

            public void Dispose() => _items.Dispose();
        }
    }

    /// <summary>Reads its parts side by side: each point takes the coordinates every part maps.</summary>
    public class CompositeDataSource : IPointDataSource
    {
        private readonly IPointDataSource[] _parts;

        public CompositeDataSource(params IPointDataSource[] parts)
        {
            _parts = parts;
            foreach (var part in parts)
                part.DataChanged += (o, e) => DataChanged?.Invoke(this, e);
        }

        public event EventHandler DataChanged;

        public IPointEnumerator GetEnumerator(Context context) => new Enumerator(_parts.Select(p => p.GetEnumerator(context)).ToArray());

        private sealed class Enumerator : IPointEnumerator
        {
            private readonly IPointEnumerator[] _parts;

            public Enumerator(IPointEnumerator[] parts)
            {
                _parts = parts;
            }

            public bool MoveNext() => _parts.All(p => p.MoveNext());

            public void GetCurrent(ref Point p)
            {
                foreach (var part in _parts) part.GetCurrent(ref p);
            }

            public void Dispose()
            {
                foreach (var part in _parts) part.Dispose();
            }
        }
    }
}
