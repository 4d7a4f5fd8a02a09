/*
 * Reads TAN option definitions from TanOptions.xml next to the device spec and exposes them by
 * TanId. Each entry's Bit becomes a single-bit mask that a TanOption sets or clears in the model's
 * shared TanOptions word. Entries flagged with '1' for the current device class get a zero mask
 * instead. Loading also registers each parsed TanId and bit in the model's device codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Landezo.Models;
using Landezo.Utils;
using Landezo.ViewModel;
using xGenerator;

namespace Landezo.Configuration
{
    public class DeviceOptions
    {
        private XmlElement _xmlTanOptions;
        private Dictionary<string, TanOption> _TanDefinitions { get; set; }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown TanId.
        /// </summary>
        public TanOption this[string key] => _TanDefinitions[key];

        /// <summary>
        /// Null until a load has run.
        /// </summary>
        public Dictionary<string, TanOption>.ValueCollection Values => _TanDefinitions != null ? _TanDefinitions.Values : null;


        public void LoadFromFile(string xmlSpecFilePath, string deviceClass)
        {
            // TanOptions.xml is expected in the same directory as the spec file.
            string xmlTanOptionsFilePath = Path.Combine(Path.GetDirectoryName(xmlSpecFilePath), "TanOptions.xml");

            _xmlTanOptions = XmlHelper.LoadXmlFile(xmlTanOptionsFilePath).DocumentElement;
            Initialize(deviceClass);
        }

        public bool ContainsKey(string key)
        {
            return _TanDefinitions.ContainsKey(key);
        }

        private void Initialize(string deviceClass)
        {
            if (_xmlTanOptions == null) return;
            _TanDefinitions = new Dictionary<string, TanOption>();

            foreach (XmlElement xTanEntry in XmlHelper.SelectNodes(_xmlTanOptions, "ns0:DataSet/ns0:TanOptions"))
            {
                var objectId = XmlHelper.GetValue(xTanEntry, "ns0:ObjectId");
                var tanId = XmlHelper.GetValue(xTanEntry, "ns0:TanId");

                var bit = XmlHelper.GetValue(xTanEntry, "ns0:Bit");
                var label = XmlHelper.GetValue(xTanEntry, "ns0:Label");
                // The device class is upper-cased to select its element under Devices.
                var validFlag = XmlHelper.GetValue(xTanEntry, "ns0:Devices/ns0:" + deviceClass.ToUpper());

                uint bitmask = 0;
                // Entries whose Bit does not parse are skipped entirely.
                if (!PTypeConverter.StringParse(bit, ref bitmask))
                    continue;

                // Bit 5 gives mask 0x20. C# keeps only the low five bits of the shift count, so
                // bit 33 gives 0x02.
                var lBitMask = Convert.ToUInt32((0x01u << (int)bitmask));
                DeviceModel.Instance.DeviceParameters.DeviceCodes.Add(tanId, bitmask);

                // A flag of '1' for this class zeroes the mask; 'X' in either case marks the
                // option valid.
                if (validFlag?.Equals("1") == true)
                    lBitMask = 0;

                var tanOption = new TanOption
                {
                    ObjectId = objectId,
                    Id = tanId,
                    Bit = bitmask,
                    BitMask = lBitMask,
                    Label = label,
                    IsValid = validFlag?.ToUpper() == "X"
                };

                // For duplicate TanIds the first definition stays.
                if (!_TanDefinitions.ContainsKey(tanId))
                    _TanDefinitions.Add(tanId, tanOption);
            }
        }
        /// <summary>
        /// Returns the mask of a definition with this bit, or 0 when none exists; definitions with
        /// a zeroed mask also return 0.
        /// </summary>
        public uint GetBitmask(uint bit)
        {
            foreach (var value in _TanDefinitions.Values)
            {
                if (value.Bit == bit)
                    return value.BitMask;
            }

            return 0x00;
        }
    }

    public class TanOption : ViewModelBase
    {
        private DeviceModel _model;

        public TanOption()
        {
            _model = DeviceModel.Instance;
        }

        public uint BitMask { get; set; }
        public string Id { get; set; }
        public string Label { get; set; }
        public bool IsValid { get; set; }

        public bool BoolValue
        {
            // True when every bit of the mask is set: TanOptions 0x24 with mask 0x04 gives true. A
            // zero mask always reads true, and setting it changes nothing.
            get { return (_model.TanOptions & BitMask) == BitMask; }
            set
            {
                if (value)
                    _model.TanOptions |= BitMask;
                else
                    _model.TanOptions &= ~BitMask;
                OnPropertyChanged("BoolValue");
            }
        }

        public string ObjectId { get; internal set; }
        public uint Bit { get; internal set; }
    }
}
