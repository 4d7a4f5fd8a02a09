using System.Collections.ObjectModel;

namespace Landezo.Utils
{
    /// <summary>A list of items of any type, as an ItemsSource.</summary>
    public class ObjectCollection : ObservableCollection<object>
    {
    }
}
