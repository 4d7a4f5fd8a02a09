/*
 * Holds MeasValue items in an MtObservableCollection and looks one up by Name with a linear scan,
 * returning a new empty MeasValue when no name matches.
 */
using Landezo.Devices;
using Landezo.DeviceCommunication;
using Landezo.ViewModel;
using Landezo.Windows;
using Xceed.Wpf.Toolkit;
using Landezo.Utils;
using Localization;
using System.Windows;
using System.Windows.Threading;

namespace Landezo.Models
{
    class MeasValueCollection: MtObservableCollection<MeasValue>
    {
        public MeasValue Get(string key)
        {
            foreach (var value in this)
            {
                if (value.Name == key)
                    return value;
            }
            return new MeasValue();
        }
    }
}
