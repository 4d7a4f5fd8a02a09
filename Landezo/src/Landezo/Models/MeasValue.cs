using Landezo.Types;
using Landezo.Utils;
using Landezo.ViewModel;

namespace Landezo.Models
{
    /// <summary>
    /// One measured value of a channel ("I" or "II"), updated in place by the device's cyclic read
    /// and shown through bindings.
    /// </summary>
    public class MeasValue : ViewModelBase
    {
        public string Name
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string Channel
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public bool IsPresent
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public double Value
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public int DecimalPoints
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public MeasValueTypes.StatusCodes Status
        {
            get { return (MeasValueTypes.StatusCodes)(GetValue() ?? MeasValueTypes.StatusCodes.MWSTATUS_OK); }
            set { SetValue(value); }
        }

        public MeasValueTypes.UnitCodes Unit
        {
            get { return (MeasValueTypes.UnitCodes)(GetValue() ?? MeasValueTypes.UnitCodes.NOTHING); }
            set { SetValue(value); }
        }

        /// <summary>The unit the PC logger records this value in, as the settings of the device select it.</summary>
        public MeasValueTypes.UnitCodes StandardLoggerUnit
        {
            get { return UnitToStandardLoggerUnitConverter.StandardLoggerUnit(this); }
        }
    }
}
