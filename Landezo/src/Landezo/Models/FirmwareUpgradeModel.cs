/*
 * Drives a firmware upgrade of the current measurement device through the native KBusFlasher.dll
 * functions and exposes its progress as bindable properties. Init captures the device and its
 * current firmware and seeds the countdown fields. LoadImageFile reads the bootloader ident,
 * passes it with model-specific update info to the native library, and loads a hex file to show
 * the new version. StartUpdate closes the app's own connection, finds and opens the same device
 * over HID, resets it into the bootloader and starts the flash, then sleeps through a restart
 * wait. RefreshStatus reads the native status and remaining seconds and turns them into progress
 * values, using the same wait fields that StartUpdate sleeps on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Landezo.ViewModel;
using Landezo.Types;

namespace Landezo.Models
{
    /// <summary>
    /// Singleton view model whose properties store values through ViewModelBase's GetValue and
    /// SetValue, falling back to the shown default while nothing has been set.
    /// </summary>
    internal class FirmwareUpgradeModel : ViewModelBase
    {
        private static FirmwareUpgradeModel _instance;

        /// <summary>
        /// Created on first access and reused for every later access.
        /// </summary>
        public static FirmwareUpgradeModel Instance => _instance ?? (_instance = new FirmwareUpgradeModel());

        public string DeviceName
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string FirmwareVersionCurr
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string FirmwareBuildCurr
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }
        public string FirmwareVersionNew
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string FirmwareBuildNew
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        /// <summary>
        /// UpdateCurrent and UpdateMaximum form a progress pair that reads 0 of 100 until
        /// RefreshStatus has a total.
        /// </summary>
        public int UpdateCurrent
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int UpdateMaximum
        {
            get { return (int)(GetValue() ?? 100); }
            set { SetValue(value); }
        }

        public int RemainingSecs
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Holds the remaining seconds as an offset from default(DateTime), so its time part reads
        /// as a duration; for example, 75 s becomes 00:01:15.
        /// </summary>
        public DateTime RemainingTime
        {
            get { return (DateTime)(GetValue() ?? default(DateTime)); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Holds a KBusFlasherTypes.ReturnCode value as an int; Init, StartUpdate and RefreshStatus
        /// set it.
        /// </summary>
        public int CurrentStatus
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public bool IsImageLoaded
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsUpdating
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsUpdated
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsActive
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Captured in Init so later steps act on the same device; StartUpdate hands it back to
        /// DeviceManager at the end.
        /// </summary>
        private IMeasurementDevice UpgradingDevice { get; set; }

        /// <summary>
        /// Where this class checks an int result from these functions, 0 counts as success and any
        /// other value is cast to KBusFlasherTypes.ReturnCode for the exception.
        /// </summary>
        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_GetVersion(StringBuilder version);
        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_SetUpdateInfo(int i32DV, [MarshalAs(UnmanagedType.LPArray)] byte[] pIdentBlock, [MarshalAs(UnmanagedType.LPArray)] byte[] pUpdateInfo);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_LoadHexFile(StringBuilder pcHexFile, [MarshalAs(UnmanagedType.LPArray)] byte[] pIdentBlock);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_HIDScanPathNumDevice(uint u32NumDevices, out UInt16 pu16Vid, out UInt16 pu16Pid, StringBuilder pUSBPath);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_HIDGetNumDevices(out uint pu32NumDevices);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_OpenHIDDevice(int u32HIDTag, int i32Baudrate);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_StartFlashUpdate(int i32Reset);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_GetUpdateStatus(out Int32 pi32UpdateStatus, out Int32 pi32SumPages, out Int32 pi32ActivePage, out Int32 pi32PageAddress, out Int32 pi32RemainingTime);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern void KBF_UpdateEnde();

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_MakeResetGoToBootloader();

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern void KBF_CloseFlashUpdate();

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_HIDSetBaudrate(int i32Baudrate);

        [DllImport("KBusFlasher.dll", PreserveSig = true)]
        public static extern int KBF_KBusWriteLongword(byte u8Slot, byte u8Index, uint u16Data, ushort u16RxSize, [MarshalAs(UnmanagedType.LPArray)] byte[] received);

        /// <summary>
        /// LoadImageFile sets all three, and only CanHighSpeed is read later by StartUpdate, so
        /// LoadImageFile has to run first for the high-speed path to be taken.
        /// </summary>
        private byte[] Ident { get; set; }
        private byte[] UpdateInfo { get; set; }
        private bool CanHighSpeed { get; set; }
        /// <summary>
        /// Resets the run state before an upgrade: the flags, progress to 0 of 100, the start
        /// status and the countdown seeds of 2 stable polls, a 20 s restart wait and a 5 s other
        /// wait; clearing _lastTime makes DecreaseTime treat every phase as new.
        /// </summary>
        public void Init()
        {
            IsActive = true;
            IsImageLoaded = false;
            IsUpdating = false;
            IsUpdated = false;
            UpgradingDevice = DeviceManager.Instance.CurrentDevice;
            FirmwareVersionCurr = DeviceModel.Instance.FirmwareVersion;
            FirmwareBuildCurr = DeviceModel.Instance.FirmwareBuild;
            FirmwareVersionNew = null;
            FirmwareBuildNew = null;
            UpdateCurrent = 0;
            UpdateMaximum = 100;
            CurrentStatus = (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_START_TIMER;
            _stableCountDown = 2;
            _restartWaitTime = 20;
            _otherWaitTime = 5;
            _totalTime = 0;
            _lastTime.Clear();
            // UpgradingDevice was just read from CurrentDevice, so both checks look at the same
            // object; with no real device, DeviceName keeps its previous value.
            if (DeviceManager.Instance.CurrentDevice != null && !ReferenceEquals(UpgradingDevice, DeviceManager.Instance.NullDevice))
                DeviceName = DeviceManager.Instance.CurrentDevice.Name;
        }

        /// <summary>
        /// Clears the previous image results first, so an early return or an exception leaves
        /// IsImageLoaded false; it returns quietly without a device and throws without a connected
        /// communication.
        /// </summary>
        public void LoadImageFile(string path)
        {
            IsImageLoaded = false;
            IsUpdated = false;
            FirmwareVersionNew = null;
            FirmwareBuildNew = null;
            if (UpgradingDevice == null || ReferenceEquals(UpgradingDevice, DeviceManager.Instance.NullDevice))
                return;
            if (UpgradingDevice.Communication == null)
                throw new FirmwareUpgradeException("", KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR);
            if (!UpgradingDevice.Communication.IsConnected)
                throw new FirmwareUpgradeException("", KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR);

            // The ident is read over the still-open device connection; the update info and
            // CanHighSpeed both follow Is907.
            Ident = UpgradingDevice.GetBootloaderIdent();
            UpdateInfo = KBusFlasherTypes.UpdateInfoToBytes(DeviceModel.Instance.Is907
                ? KBusFlasherTypes.UpdateInfo907
                : KBusFlasherTypes.UpdateInfo904);
            CanHighSpeed = DeviceModel.Instance.Is907;

            // A nonzero result here returns without an exception, and IsImageLoaded stays false.
            var result = KBF_SetUpdateInfo(0, Ident, UpdateInfo);
            if (result != 0)
                return;
            // The native loader fills an 80-byte buffer that is parsed as an Ident command result
            // to read the image's version and build; besides 0, result 40 is also accepted.
            var received = new byte[80];
            result = KBF_LoadHexFile(new StringBuilder(path), received);
            if (result != 0 && result != 40)
                throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);
            var res = KbusCommandExecutor.BuildKbusCommandResult(received, "Ident");
            FirmwareVersionNew = res.GetValueAsVersion("FirmwareVersion");
            // The build value is trimmed and wrapped; for example, " 12 " becomes "(Build 12)".
            FirmwareBuildNew = "(Build " + res.GetValueAsVersion("Build").Trim() + ")";
            IsImageLoaded = true;
        }

        /// <summary>
        /// Runs the whole flash synchronously on the calling thread after raising that thread's
        /// priority by one step; it blocks at least for the open retries and the final restart
        /// wait.
        /// </summary>
        public void StartUpdate()
        {
            IsUpdating = true;
            Thread.CurrentThread.Priority = Thread.CurrentThread.Priority + 1;
            if (UpgradingDevice == null || ReferenceEquals(UpgradingDevice, DeviceManager.Instance.NullDevice))
                return;
            if (UpgradingDevice.Communication == null)
                throw new FirmwareUpgradeException("", KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR);
            if (!UpgradingDevice.Communication.IsConnected)
                throw new FirmwareUpgradeException("", KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR);
            // This rate is passed to KBF_OpenHIDDevice, and when CanHighSpeed is set it is also
            // written to the device and applied to the HID link.
            int baudRate = DeviceModel.Instance.Is907 ? 100000 : 19200;

            // The app's own connection is closed so the native library can open the device;
            // SuppressedDisconnected is set before Disconnect and is not reset in this class.
            DeviceManager.Instance.SuppressedDisconnected = true;
            UpgradingDevice.Communication.Disconnect();

            var version = new StringBuilder(100);
            KBF_GetVersion(version);
            System.Diagnostics.Trace.TraceInformation(string.Format("using KbusFlasher version: {0}", version));


            // Each HID device the library reports is scanned, and the first one whose path equals
            // the UsbTransmitter path of the upgrading device is used; the cast requires the
            // communication to be a UsbTransmitter.
            uint nrDevices;
            var result = KBF_HIDGetNumDevices(out nrDevices);
            System.Diagnostics.Trace.WriteLine(string.Format("found  {0} devices.", nrDevices));
            if (result != 0)
                throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);

            var deviceNr = (uint)0;
            var devFound = false;
            for (deviceNr = 0; deviceNr < nrDevices; deviceNr++)
            {
                UInt16 vid, pid;
                var path = new StringBuilder(10000);
                // An exception from the scan or the trace is swallowed, and result keeps its last
                // value, which is always 0 here because every nonzero result before this point
                // threw.
                try
                {
                    result = KBF_HIDScanPathNumDevice(deviceNr, out vid, out pid, path);
                    System.Diagnostics.Trace.WriteLine(string.Format("found  {0}, {1}, '{2}' '{3}'.", vid, pid, path, ((UsbTransmitter)UpgradingDevice.Communication).Path));
                }
                catch (Exception)
                {
                }

                if (result != 0)
                    throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);
                if (!path.ToString().Equals(((UsbTransmitter)UpgradingDevice.Communication).Path))
                    continue;
                devFound = true;
                break;
            }
            // When no path matches, result is 0 for the same reason, including the case where no
            // devices were found.
            if (!devFound)
                throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);
            // deviceNr is the index left by the break above; opening is tried up to four times
            // with waits of 0, 3, 6 and 12 s, up to 21 s in all, and stops at the first 0.
            foreach (int rampUpTime in new int[] { 0, 3000, 6000, 12000 })
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Opening: {0} in {1}ms.", deviceNr, rampUpTime));
                Thread.Sleep(rampUpTime);
                result = KBF_OpenHIDDevice((int)deviceNr, baudRate);
                System.Diagnostics.Trace.WriteLine(string.Format("resultCode: {0}", (KBusFlasherTypes.ReturnCode)result));
                if (result == 0)
                    break;
            }
            if (result != 0)
                throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);

            // One retry is made: the native session is closed and, after 3 s, the reset into the
            // bootloader is attempted again.
            result = KBF_MakeResetGoToBootloader();
            if (result != 0)
            {
                KBF_CloseFlashUpdate();
                Thread.Sleep(3000);
                result = KBF_MakeResetGoToBootloader();
                if (result != 0)
                    throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);
            }
            // The baud rate is first written to the device over KBus and then set on the HID link.
            if (CanHighSpeed)
            {
                result = KBF_KBusWriteLongword(1, 200, (uint)baudRate, 1, new byte[1]);
                if (result != 0)
                    throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);
                result = KBF_HIDSetBaudrate(baudRate);
                if (result != 0)
                    throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);
            }

            result = KBF_StartFlashUpdate(1);
            if (result != 0)
                throw new FirmwareUpgradeException("", (KBusFlasherTypes.ReturnCode)result);
            // The sleep reads _restartWaitTime at this point, so any countdown RefreshStatus has
            // already made shortens it; for example, if it has reached 15, the wait lasts 15 s
            // instead of 20.
            KBF_UpdateEnde();
            CurrentStatus = (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER;
            //             *Wait* until device is restarted
            Thread.Sleep(_restartWaitTime * 1000);
            // Reassigning CurrentDevice hands the upgraded device back to DeviceManager once the
            // wait is over.
            DeviceManager.Instance.CurrentDevice = UpgradingDevice;
            IsUpdating = false;
            IsUpdated = true;
        }

        /// <summary>
        /// Ends the native session and clears IsUpdating, leaving IsUpdated unchanged.
        /// </summary>
        public void Finish()
        {
            KBF_UpdateEnde();
            IsUpdating = false;
        }

        /// <summary>
        /// Per-phase timestamps for DecreaseTime; _totalTime is the progress total, fixed once by
        /// RefreshStatus, where 0 means it is not yet known.
        /// </summary>
        private readonly Dictionary<KBusFlasherTypes.ReturnCode, DateTime> _lastTime = new Dictionary<KBusFlasherTypes.ReturnCode, DateTime>();
        private int _totalTime;

        /// <summary>
        /// Only the two flash phases, the CRC phase and the reset phase overwrite CurrentStatus;
        /// any other native status leaves the previous phase in place.
        /// </summary>
        public void RefreshStatus()
        {
            Int32 pi32UpdateStatus, pi32SumPages, pi32ActivePage, pi32PageAddress, pi32RemainingSecs;
            KBF_GetUpdateStatus(out pi32UpdateStatus, out pi32SumPages, out pi32ActivePage, out pi32PageAddress, out pi32RemainingSecs);
            if (pi32UpdateStatus == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_CRC ||
                pi32UpdateStatus == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_ERASE ||
                pi32UpdateStatus == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_WRITE ||
                pi32UpdateStatus == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER)
                CurrentStatus = pi32UpdateStatus;

            // The total is fixed on the third poll that reports positive remaining seconds: two
            // polls count _stableCountDown from 2 to 0, then, with unchanged seeds, 60 s from the
            // library plus 20 plus 5 gives 85.
            if (_totalTime == 0 && pi32RemainingSecs > 0)
            {
                if (_stableCountDown > 0)
                {
                    _stableCountDown--;
                }
                else
                {
                    _totalTime = pi32RemainingSecs + _restartWaitTime + _otherWaitTime;
                }
            }

            // The CRC and erase phases draw on the one _otherWaitTime budget but keep separate
            // timestamps, so each phase's first poll takes its own 1 s.
            if (CurrentStatus == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_CRC)
                _otherWaitTime = DecreaseTime(_otherWaitTime, KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_CRC);
            if (CurrentStatus == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_ERASE)
                _otherWaitTime = DecreaseTime(_otherWaitTime, KBusFlasherTypes.ReturnCode.KBF_STATUS_FLASH_ERASE);

            if (CurrentStatus == (int)KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER)
                _restartWaitTime = DecreaseTime(_restartWaitTime, KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER);

            // Progress counts up as the estimate shrinks; with a total of 85 and 50 s remaining,
            // UpdateCurrent is 35 of 85.
            if (_totalTime > 0)
            {
                RemainingSecs = pi32RemainingSecs + _restartWaitTime + _otherWaitTime;
                RemainingTime = default(DateTime).AddSeconds(RemainingSecs);
                UpdateCurrent = _totalTime - RemainingSecs;
                UpdateMaximum = _totalTime;
            }
        }

        /// <summary>
        /// Counts a wait down by real time per phase. The first call for a phase subtracts 1 s and
        /// stores a timestamp. Later calls subtract the whole seconds not yet counted since then,
        /// never going below 0.
        /// </summary>
        private int DecreaseTime(int inSecs, KBusFlasherTypes.ReturnCode status)
        {
            if (!_lastTime.ContainsKey(status))
            {
                _lastTime.Add(status, DateTime.Now);
                return inSecs - 1;
            }
            // Ticks are 100 ns each, so dividing by 10,000,000 gives whole seconds; the timestamp
            // moves only by those whole seconds, so after 2.7 s, 2 are subtracted and 0.7 s
            // carries into the next call.
            var secsPassed = (int)((DateTime.Now.Ticks - _lastTime[status].Ticks) / 10000000);
            _lastTime[status] = _lastTime[status].AddSeconds(secsPassed);
            return inSecs - secsPassed > 0 ? inSecs - secsPassed : 0;
        }

        /// <summary>
        /// Countdown state seeded by Init: the restart and other waits in seconds, and the polls to
        /// skip before the total is fixed.
        /// </summary>
        int _restartWaitTime;
        int _otherWaitTime;
        int _stableCountDown;
    }
}
