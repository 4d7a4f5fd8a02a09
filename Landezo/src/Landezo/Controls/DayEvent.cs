/*
 * Wraps one 14-byte packed record of program number, mode, start time, end time and interval as a
 * bindable view model. Its setters write into the private struct and raise change notifications,
 * including for the derived visibility properties. The static helpers move a record between an
 * instance and one slot of a larger byte array by marshaling the struct through unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Landezo.Controls
{
    public class DayEvent : ViewModel.ViewModelBase
    {
        public static readonly uint UNI_DEFAULT_PROGNO = 7;
        public static readonly uint UNI_DEFAULT_START_TIME= 28800;
        public static readonly uint UNI_DEFAULT_END_TIME= 57600;
        public static readonly uint UNI_DEFAULT_INTERVAL= 3600;

        public uint ProgramNumber
        {
            get { return _dayevent.u8ProgramNumber; }
            set
            {
                // Convert.ToByte throws OverflowException for values above 255, as the field is
                // one byte; setting also refreshes both visibility properties.
                _dayevent.u8ProgramNumber = Convert.ToByte(value);
                OnPropertyChanged("ProgramNumber");
                OnPropertyChanged("IsLastEntryVisibility");
                OnPropertyChanged("IntervalVisibility");
            }
        }

        public uint Mode
        {
            get { return _dayevent.u8Mode; }
            set
            {
                _dayevent.u8Mode = Convert.ToByte(value);
                OnPropertyChanged("Mode");
                OnPropertyChanged("IntervalVisibility");
            }
        }

        public uint StartTime
        {
            get { return _dayevent.u32StartTime; }
            set
            {
                _dayevent.u32StartTime = value;
                OnPropertyChanged("StartTime");
            }
        }
        public uint EndTime
        {
            get { return _dayevent.u32EndTime; }
            set
            {
                _dayevent.u32EndTime = value;
                OnPropertyChanged("EndTime");
            }
        }
        public uint Interval
        {
            get { return _dayevent.u32Interval; }
            set
            {
                _dayevent.u32Interval = value;
                OnPropertyChanged("Interval");
            }
        }

        /// <summary>
        /// Copies bytes index*14 to index*14+13 (slot 3 is bytes 42–55) into a temporary unmanaged
        /// buffer and reads them as the struct in native byte order. It then assigns through the
        /// setters so bindings on dayEvent update. The array must hold that whole slot.
        /// </summary>
        public static void GetUniDayEvent(byte[] paramValue, int index, ref DayEvent dayEvent)
        {

            int structSize = Marshal.SizeOf(dayEvent._dayevent);
            int byteIndex = index * structSize;

            IntPtr eventPtr = Marshal.AllocHGlobal(structSize);
            Marshal.Copy(paramValue, byteIndex, eventPtr, structSize);
            dayevent tmpDayEvent = (dayevent)Marshal.PtrToStructure(eventPtr, typeof(dayevent));
            Marshal.FreeHGlobal(eventPtr);

            dayEvent.ProgramNumber = tmpDayEvent.u8ProgramNumber;
            dayEvent.Mode = tmpDayEvent.u8Mode;
            dayEvent.StartTime = tmpDayEvent.u32StartTime;
            dayEvent.EndTime = tmpDayEvent.u32EndTime;
            dayEvent.Interval = tmpDayEvent.u32Interval;
        }

        /// <summary>
        /// Marshals the struct to an unmanaged buffer, copies it into a temporary array and then
        /// into the slot of paramValue; the array is changed in place and the same reference is
        /// returned.
        /// </summary>
        public static byte[] SetUniDayEvent(byte[] paramValue, int index, DayEvent dayEvent)
        {
            int structSize = Marshal.SizeOf(dayEvent._dayevent);
            byte[] byteStructure = new byte[structSize];
            int byteIndex = index * structSize;

            IntPtr ptr = Marshal.AllocHGlobal(structSize);
            Marshal.StructureToPtr(dayEvent._dayevent, ptr, true);
            Marshal.Copy(ptr, byteStructure, 0, structSize);

            Marshal.FreeHGlobal(ptr);

            Array.Copy(byteStructure, 0, paramValue, byteIndex, structSize);

            return paramValue;
        }
        /// <summary>
        /// Replaces only zero fields, mode 0 becoming 1; the program number is left as it is.
        /// </summary>
        public void SetDefaults()
        {
            if (Mode == 0)Mode = 1;
            if (StartTime == 0) StartTime = UNI_DEFAULT_START_TIME;
            if (EndTime == 0)   EndTime = UNI_DEFAULT_END_TIME;
            if (Interval == 0)  Interval = UNI_DEFAULT_INTERVAL;
        }

        private dayevent _dayevent = new dayevent();

        /// <summary>
        /// Explicit offsets with no padding give 14 bytes, with the uint fields unaligned at 2, 6
        /// and 10; the 14 used in CybezoDayEvent relies on this size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        struct dayevent
        {
            [FieldOffset(0)]
            public byte u8ProgramNumber; 
            [FieldOffset(1)]
            public byte u8Mode;       
            [FieldOffset(2)]
            public uint u32StartTime; 
            [FieldOffset(6)]
            public uint u32EndTime;
            [FieldOffset(10)]
            public uint u32Interval;
        }

        public Visibility IntervalVisibility
        {
            get
            {
                // The interval shows only for mode 2 on an entry whose program number is not 0.
                if (_dayevent.u8Mode == 2 && IsLastEntryVisibility == Visibility.Visible ) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility IsLastEntryVisibility
        {
            get
            {
                if (_dayevent.u8ProgramNumber == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
    }
}
