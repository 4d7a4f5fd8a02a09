using System;
using System.Collections.Generic;
using Landezo.Configuration;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Landezo.Types;
using Landezo.Utils;
using Landezo.ViewModel;
using System.Threading;
#if (TRACE)
using System.Diagnostics;
#endif


namespace Landezo.Models
{
    internal class DeviceLoggerModel: ViewModelBase
    {
        #region instance and properties

        private static DeviceLoggerModel _instance;

        public static DeviceLoggerModel Instance
        {
            get { return _instance ?? (_instance = new DeviceLoggerModel()); }
        }


        public event EventHandler<LoggerRetrievalEventArgs> LoggerValueRetrieved;

        public bool UseTimeFilter { get; set; }

        public bool IsRetrieving
        {
            get { return (bool)(GetValue() ?? false); }
            private set { SetValue(value); }
        }

        private void OnLoggerEntryRetrieved(LoggerRetrievalEventArgs e)
        {
            var handler = LoggerValueRetrieved;
            if (handler != null) handler(this, e);
        }

        public int ReadCount
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int MaxCount
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int LoggerMeasType
        {
            get { return (int)(GetValue() ?? DeviceConstants.LoggerType.ALL); }
            set { SetValue(value); }
        }

        public DateTime LoggerStartDateTime
        {
            get { return (DateTime)(GetValue() ?? DateTime.MinValue); }
            set { SetValue(value); }
        }

        public DateTime LoggerEndDateTime
        {
            get { return (DateTime)(GetValue() ?? DateTime.MinValue); }
            set { SetValue(value); }
        }

        public IndexList LoggerTagList
        {
            get { return (IndexList)(GetValue() ?? new IndexList(100)); }
            set { SetValue(value); }
        }

        public IndexList SelectedLoggerTagList
        {
            get { return (IndexList)(GetValue() ?? new IndexList(100)); }
            set { SetValue(value); }
        }



        #endregion

        #region retrieval sequence: filter & retrieve log entries


        public bool LoggerRetrievalStopImmediately ;


        private int _currLoggerTagIndex;
        readonly IndexList _annotationList = new IndexList(100);
        readonly IndexList _tagList = new IndexList(100);
        readonly IndexList _sensorHistoryList = new IndexList(100);

        /// <summary>
        /// Read / Delete LoggerTag entries.
        /// </summary>
        /// <param name="filterAction">Retrieve or Delete</param>
        public void FilterAndGo(FilterAction filterAction)
        {
            ReadCount = 0;
            MaxCount = DeviceModel.Instance.DeviceLoggerSpaceUsed;
            LoggerRetrievalStopImmediately = false;

            _annotationList.Clear();
            _tagList.Clear();
            _sensorHistoryList.Clear();

            IMeasurementDevice device = DeviceManager.Instance.CurrentDevice;
            if(device == null) return;
            IsRetrieving = true;

            var loggerMeasTypes = new List<PortavoDeviceTypes.LoggerTypes> { (PortavoDeviceTypes.LoggerTypes)LoggerMeasType };

            if (SelectedLoggerTagList.Count == 0) // then we ask to retrieve ALL logs of all tags
            {
                SelectedLoggerTagList.Add(new IndexEntry { Index = -1, Value = "" });// START with NO Filter: just Logger MeasType
            }

            // loop through all the Logger Tags to get :
                        // a) cancel OR b) all entries for logger tag
            try
            {
                foreach (IndexEntry loggerTagEntry in SelectedLoggerTagList)
                {
                    if (LoggerRetrievalStopImmediately) break;
                    if (!device.IsActive) break;
                    if (loggerTagEntry == null) continue;

                    _currLoggerTagIndex = loggerTagEntry.Index + 1;

                        foreach (PortavoDeviceTypes.LoggerTypes measType in loggerMeasTypes)
                        {
                            // apply filters
                            device.LoggerSetFilter(_currLoggerTagIndex, measType,
                                          UseTimeFilter ? LoggerStartDateTime : DateTime.MinValue, UseTimeFilter ? LoggerEndDateTime : DateTime.MaxValue);

                            // check filter status, as long as not finished
                            int itemCount = 0;
                            int state = 0;
                            while (!LoggerRetrievalStopImmediately && device.IsActive)
                            {

                                // get filter status
                                KbusCommandResult result = device.LoggerGetFilterStatus();
                                state = result.GetValueAsInt32("State");

                                itemCount = result.GetValueAsInt32("FilteredItems");

                                Trace.WriteLine(string.Format("filter state for Tag: {0}, Result: state={1} count={2} ",
                                    _currLoggerTagIndex, state, itemCount));

                                if (state == 0)
                                {
                                    Trace.WriteLine("Error retrieving filter state. State: " + state);
                                    break;
                                }
                                if (state == 3)
                                {
                                    break;
                                }

                                Thread.Sleep(1000);
                            }

                            if (filterAction == FilterAction.FilteredRetrieve) Retrieve(itemCount);
                            if (filterAction == FilterAction.FilteredDelete && state == 3) Delete(itemCount);

                            // all done?
                            if (ReadCount >= MaxCount)
                            {
                                IsRetrieving = false;
                                return;
                            }
                        }
                }

                IsRetrieving = false;
            }
            catch (CommandException comEx)
            {
#if TRACE
                Trace.TraceError(comEx.Message);
#endif
                IsRetrieving = false;
            }

            IsRetrieving = false;


        }

        private void Delete(int filteredCount)
        {
            if (filteredCount < 1) return;
            IMeasurementDevice device = DeviceManager.Instance.CurrentDevice;
             if (device == null) return;

            try
            {
                device.LoggerDeleteFiltered();// deletion could take long!!!

                ReadCount += filteredCount;
                Trace.WriteLine(string.Format("Deleted {0} items for Tag {1}", filteredCount, _currLoggerTagIndex));
            }
            catch (CommandException commandException)
            {
                Trace.TraceError(commandException.Message);
            }
        }

        private void Retrieve(int filteredCount)
        {
            IMeasurementDevice device = DeviceManager.Instance.CurrentDevice;
            if (device == null) return;

            int index = 0;

            // retrieve filtered log entries
            int j = 0;
            while (j < filteredCount)
            {
                // cancel retrieval
                if (LoggerRetrievalStopImmediately) return;
                if (!device.IsActive) return;

                LogEntry[] logEntries = device.LoggerGetEntries(index, _currLoggerTagIndex);
                if (logEntries == null)  continue;             
                    foreach (LogEntry logEntry in logEntries)
                    {
                        if (logEntry == null)
                        {
                            continue;
                        }

                        if (logEntry.SensorHistoryIndexSensor1 != 0) // Zero indicates that no sensor exists
                        {
                            if (_sensorHistoryList.ContainsIndex(logEntry.SensorHistoryIndexSensor1))
                                logEntry.SensorHistoryInfoSensor1 =
                                    _sensorHistoryList.GetByIndex(logEntry.SensorHistoryIndexSensor1).Value as
                                    SensorInfo;
                            else
                            {
                                KbusCommandResult result =
                                    device.LoggerGetSensorHistory(logEntry.SensorHistoryIndexSensor1);
                                logEntry.SensorHistoryInfoSensor1 = new SensorInfo
                                {
                                    OrderCode = result.GetValueAsAscii("OrderCode"),
                                    SerialCode = result.GetValueAsAscii("SerialCode")
                                };
                                _sensorHistoryList.Add(new IndexEntry
                                {
                                    Index = logEntry.SensorHistoryIndexSensor1,
                                    Value = logEntry.SensorHistoryInfoSensor1,
                                });
                            }
                        }
                        if (logEntry.SensorHistoryIndexSensor2 != 0) // Zero indicates that no sensor exists
                        {
                            if (_sensorHistoryList.ContainsIndex(logEntry.SensorHistoryIndexSensor2))
                                logEntry.SensorHistoryInfoSensor2 =
                                    _sensorHistoryList.GetByIndex(logEntry.SensorHistoryIndexSensor2).Value as
                                    SensorInfo;
                            else
                            {
                                KbusCommandResult result =
                                    device.LoggerGetSensorHistory(logEntry.SensorHistoryIndexSensor2);
                                logEntry.SensorHistoryInfoSensor2 = new SensorInfo
                                {
                                    OrderCode = result.GetValueAsAscii("OrderCode"),
                                    SerialCode = result.GetValueAsAscii("SerialCode")
                                };
                                _sensorHistoryList.Add(new IndexEntry
                                {
                                    Index = logEntry.SensorHistoryIndexSensor2,
                                    Value = logEntry.SensorHistoryInfoSensor2,
                                });
                            }
                        }

                        if ((logEntry.AnnotationIndex != 0) && (DeviceModel.Instance.DeviceType.Contains("907")))
                        {
                            if (_annotationList.ContainsIndex(logEntry.AnnotationIndex))
                                logEntry.AnnotationText =
                                    _annotationList.GetByIndex(logEntry.AnnotationIndex).Value as string;
                            else
                            {
                                KbusCommandResult result = device.LoggerGetAnnotation(logEntry.AnnotationIndex);
                                logEntry.AnnotationText = result.GetValueAsUtf8("Value");
                                _annotationList.Add(new IndexEntry
                                {
                                    Index = logEntry.AnnotationIndex,
                                    Value = logEntry.AnnotationText,
                                });
                            }
                        }
                        if ((logEntry.LoggerTagIndex != 0) && (DeviceModel.Instance.DeviceType.Contains("907")))
                        {
                            if (_tagList.ContainsIndex(logEntry.LoggerTagIndex))
                                logEntry.LoggerTagName =
                                    _tagList.GetByIndex(logEntry.LoggerTagIndex).Value as string;
                            else
                            {
                                KbusCommandResult result = device.LoggerGetTag(logEntry.LoggerTagIndex);
                                logEntry.LoggerTagName = result.GetValueAsUtf8("Value");
                                _tagList.Add(new IndexEntry
                                {
                                    Index = logEntry.LoggerTagIndex,
                                    Value = logEntry.LoggerTagName,
                                });
                            }
                        }

                        if (!logEntry.IsEmpty)
                            j++; // The retrieve process of the logger gets only valid LogEntries. Empty LogEntries could be skipped, but still count. So it is counted by the empty-flag. 
                        if (!logEntry.IsValid)
                        {
                            continue;
                        }
                        ReadCount++;
                        OnLoggerEntryRetrieved(new LoggerRetrievalEventArgs(logEntry));
                    } // foreach
                   index += logEntries.Length;
             

            }

        }

        #endregion

    }

    internal class LoggerRetrievalEventArgs : EventArgs
    {
        public LoggerRetrievalEventArgs(LogEntry logEntry)
        {
            LogEntry = logEntry;
        }

        public LogEntry LogEntry { get; private set; }
    }
}
