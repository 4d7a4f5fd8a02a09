/*
 * Contract for a measurement device as seen by the rest of the application. A caller reaches the
 * device through the Communication transmitter, which is the only member besides IsActive that can
 * be assigned. The other members read and write configuration either against the device or against
 * a file, copy one parameter set onto another, and read, filter and delete logger entries. They
 * also set and get the device clock and change the device's member composition.
 */
using Landezo.Configuration;
using Landezo.DeviceCommunication;
using static Landezo.Types.PortavoDeviceTypes;
using Landezo.Utils;
using ParamData;
using System;

namespace Landezo.Devices
{
    public interface IMeasurementDevice
    {                
        #region Communication
        ITransmitter Communication { set; get; }
        #endregion

        #region Public Methods        
        bool Update();
        void Reset();
        /// <summary>
        /// The interface does not derive from IDisposable, so a variable typed as
        /// IMeasurementDevice cannot be used in a using statement. Dispose has to be called
        /// explicitly.
        /// </summary>
        void Dispose();
        byte[] GetBootloaderIdent();
        #endregion

        #region Device initialization
        void LoggerDeleteAll();
        bool ReadMasterData();
        void ReadConfiguration();
        /// <summary>
        /// Unlike the parameterless form, the file-path overload reports its outcome as a bool.
        /// </summary>
        bool ReadConfiguration(string filePath);
        void WriteConfiguration();
        bool WriteConfiguration(string filePath);
        void ResetConfiguration();
        void CopyParset(ParameterSet sourceSet, ParameterSet targetSet);
        IndexList ReadIndexList(string readloggertag);
        void WriteIndexList(IndexList deleteList, string writeCmd);
        #endregion

        #region lower level commands
        #region Device time
        void SetDeviceTime(DateTime dateTime);
        DateTime GetDeviceTime();
        #endregion
        #region Logger
        LogEntry[] LoggerGetEntries(int index, int currLoggerTagIndex);
        /// <summary>
        /// The filter is described by a logger tag index, a measurement type and a start and end
        /// time.
        /// </summary>
        void LoggerSetFilter(int currLoggerTagIndex, LoggerTypes measType, DateTime startDateTime, DateTime endDateTime);
        KbusCommandResult LoggerGetFilterStatus();
        void LoggerDeleteFiltered();
        KbusCommandResult LoggerGetAnnotation(int annotationIndex);
        KbusCommandResult LoggerGetTag(int logTagIndex);
        KbusCommandResult LoggerGetSensorHistory(int sensorHistoryIndex);
       #endregion
        #endregion

        #region New Device layer surface        
        void InitializeModel();
        void InitializeDeviceType();
        Member AddMember(DeviceMemberInfo memberInfo, uint nodeAddr);
        Member GetMemberConfiguration(int instance);
        void RemoveMember(int instance);
        void RemoveAllMembers();
        int MemberCountByClassId(uint classId);
        DeviceComposition GetDeviceComposition();
        bool ExportConfiguration(Landezo.Utils.ParameterReport.DocType docType);
        void ChangeFirmwareVersion(string targetFwVersion, string modelVersion);
        void NewDevice(DeviceType selectedDeviceType, string modelVersion, string fwVersion);
        #endregion
        #region properties
        string Id { get; }        
        string Name { get; }
        /// <summary>
        /// Id and Name are read-only, while IsActive can be set.
        /// </summary>
        bool IsActive { get; set; }

        #endregion
    }
}
