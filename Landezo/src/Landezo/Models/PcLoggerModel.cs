/*
 * Runs a timer-driven logger that raises LoggerRaised once on Start and then on every interval
 * tick that passes the current mode's filter, counting tick raises in RaiseCount. Start records
 * the start time, builds an auto-resetting timer and raises both events; Stop halts the timer,
 * stamps EndTime and raises LoggerStatusChanged. Mode 0 raises on every tick, mode 1 only for
 * values at or beyond a threshold, and mode 2 only for values that moved by at least Diff. Values
 * are compared after conversion to the measurement's standard logger unit.
 */
using System;
using System.Timers;
using Landezo.Utils;
using Landezo.ViewModel;

namespace Landezo.Models
{
    /// <summary>
    /// Singleton view model that other code drives through Start, Stop and Reset and observes
    /// through the two events.
    /// </summary>
    internal class PcLoggerModel : ViewModelBase
    {
        private static PcLoggerModel _instance;

        public static PcLoggerModel Instance => _instance ?? (_instance = new PcLoggerModel());

        public event EventHandler LoggerRaised;
        public event EventHandler LoggerStatusChanged;

        public bool IsRunning
        {
            get { return (bool)(GetValue() ?? false); }
            private set { SetValue(value); }
        }

        public bool IsDataSaved { get; internal set; }

        /// <summary>
        /// A value of 0 makes Start do nothing.
        /// </summary>
        public int IntervalSec
        {
            get { return (int)(GetValue() ?? 1); }
            set { SetValue(value); }
        }

        public int RaiseCount
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public DateTime StartTime
        {
            get { return (DateTime)(GetValue() ?? DateTime.MinValue); }
            private set { SetValue(value); }
        }

        public DateTime EndTime
        {
            get { return (DateTime)(GetValue() ?? DateTime.MinValue); }
            private set { SetValue(value); }
        }

        public MeasValue SelectedMeasType
        {
            get { return (MeasValue)GetValue(); }
            set { SetValue(value); }
        }

        public double MinThreshold
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double MaxThreshold
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double Diff
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public int LoggerMode
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Clearing StartTime lets the next Start record a new one; without Reset, a Stop followed
        /// by Start keeps the first start time.
        /// </summary>
        public void Reset()
        {
            RaiseCount = 0;
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MinValue;
        }

        public void Start()
        {
            if (IntervalSec == 0)
                return;
            if (StartTime == DateTime.MinValue)
                StartTime = DateTime.Now;
            EndTime = DateTime.MinValue;
            // The interval is converted to milliseconds, so 5 becomes 5000; the first LoggerRaised
            // fires before the timer is enabled and does not increase RaiseCount.
            _loggingTimer = new Timer(IntervalSec * 1000) { AutoReset = true };
            _loggingTimer.Elapsed += LoggingTimerElapsed;
            OnLoggerRaised(new EventArgs());
            _loggingTimer.Enabled = true;
            IsRunning = true;
            OnLoggerStatusChanged(new EventArgs());
        }

        /// <summary>
        /// Does nothing before the first Start; the timer is stopped but kept.
        /// </summary>
        public void Stop()
        {
            if (_loggingTimer == null)
                return;
            _loggingTimer.Stop();
            IsRunning = false;
            EndTime = DateTime.Now;
            OnLoggerStatusChanged(new EventArgs());
        }

        /// <summary>
        /// Matches by Name in DeviceModel's collection rather than by reference, and returns null
        /// when nothing is selected or the matching value is not present.
        /// </summary>
        private MeasValue GetCurrentMeasValue()
        {
            if (SelectedMeasType == null)
                return null;
            foreach (var item in DeviceModel.Instance.MeasValueCollection)
            {
                if (item.Name == SelectedMeasType.Name && item.IsPresent)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on a thread-pool thread, because the timer has no SynchronizingObject.
        /// </summary>
        private void LoggingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (LoggerMode != 0)
            {
                var measValue = GetCurrentMeasValue();
                if (measValue == null) return;
                var standardValue =
                    UnitToStandardLoggerUnitConverter.Convert(measValue, measValue.StandardLoggerUnit);
                if (double.IsNaN(standardValue))
                    return;
                if (LoggerMode == 1)
                {
                    // A NaN threshold is ignored, so with both thresholds NaN nothing is logged;
                    // with Min 10 and Max 50, the values 8 and 50 are logged and 30 is not.
                    if (!double.IsNaN(MinThreshold) && standardValue <= MinThreshold ||
                        !double.IsNaN(MaxThreshold) && standardValue >= MaxThreshold)
                    {
                        /* ok, do logging */
                    }
                    else
                        return;
                }
                if (LoggerMode == 2)
                {
                    // The first valid value only sets the baseline; with a baseline of 20 and Diff
                    // 0.5, 20.3 is skipped and 20.6 is logged and becomes the new baseline, while
                    // a NaN Diff logs every tick.
                    if (double.IsNaN(_prevMeasValue))
                    {
                        _prevMeasValue = standardValue;
                        return;
                    }
                    if (Math.Abs(standardValue - _prevMeasValue) < Diff)
                    {
                        return;
                    }
                    _prevMeasValue = standardValue;
                }
            }
            RaiseCount++;
            OnLoggerRaised(new EventArgs());
        }

        /// <summary>
        /// The handler is copied to a local, so an unsubscribe between the null check and the call
        /// cannot invoke null.
        /// </summary>
        protected void OnLoggerRaised(EventArgs e)
        {
            var handler = LoggerRaised;
            handler?.Invoke(this, e);
        }

        protected void OnLoggerStatusChanged(EventArgs e)
        {
            var handler = LoggerStatusChanged;
            handler?.Invoke(this, e);
        }

        private double _prevMeasValue = double.NaN;
        private Timer _loggingTimer;
    }
}
