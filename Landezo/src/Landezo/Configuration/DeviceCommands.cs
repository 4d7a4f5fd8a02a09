/*
 * Reads Modbus register command definitions from a spec XML into ModbusCommand objects and answers
 * lookups by command name or parameter id. LoadFromFile loads the document and calls Initialize at
 * once. Initialize walks each RegisterCommand under a Chapter and builds a ModbusCommand from its
 * register start, quantity, name and access text. It then appends one Parameter per Parameter
 * child, each with a running byte offset. The find methods scan that list in document order and
 * return the first match. Before a load the list is null; IsInitialized only reports whether a
 * document element was obtained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Landezo.DeviceCommunication;
using Landezo.Utils;

namespace Landezo.Configuration
{
    /// <summary>
    ///     Liefert Modbus-Befehlsdefinitionen aus der Spec-Datei
    /// </summary>
    public class DeviceCommands
    {
        private List<ModbusCommand> _CommandDefinition { get; set; }
             
        private XmlElement _xmlModbusCommands;

        public void LoadFromFile(string xmlSpecFilePath)
        {
            // The ?. leaves _xmlModbusCommands null when the helper returns no document, and
            // Initialize then returns without building the list.
            _xmlModbusCommands = xGenerator.XmlHelper.LoadXmlFile(xmlSpecFilePath)?.DocumentElement;
            Initialize();
        }

        public bool IsInitialized()
        {
            return _xmlModbusCommands != null;
        }

        private void Initialize()
        {
            if (_xmlModbusCommands == null)
                return;

            _CommandDefinition = new List<ModbusCommand>();

            XmlNodeList xmlCommandDefinitions = xGenerator.XmlHelper.SelectNodes(_xmlModbusCommands, "ns0:DataSet/ns0:Chapter/ns0:RegisterCommand");

            foreach (XmlElement xmlDefine in xmlCommandDefinitions)
            {
                string RegisterStart = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:RegisterStart");
                string Quantity = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:Quantity");
                string CommandName = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:CommandName");
                string Access = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:Access");

                // The constructor parses register start and quantity with UInt16.Parse, so a
                // missing or non-numeric value throws and ends the whole load.
                ModbusCommand command = new ModbusCommand(CommandName, RegisterStart, Quantity, Access);

                // byteIndex is each parameter's offset inside the command data, summed from the
                // Bytes values before it; e.g. parameters of 4, 2 and 1 bytes get indexes 0, 4 and
                // 6.
                int byteIndex = 0;
                foreach (XmlElement xmlParameter in xGenerator.XmlHelper.SelectNodes(xmlDefine, "ns0:Parameter"))
                {
                    string ParameterId = xGenerator.XmlHelper.GetValue(xmlParameter, "ns0:ParameterId");
                    string ParameterName = xGenerator.XmlHelper.GetValue(xmlParameter, "ns0:ParameterName");
                    string ParamType = xGenerator.XmlHelper.GetValue(xmlParameter, "ns0:ParamType");
                    // Asterisks are removed from the range text, and a missing range stays null.
                    string ParamRange = xGenerator.XmlHelper.GetValue(xmlParameter, "ns0:ParamRange")?.Replace("*", "");
                    string strByteCount = xGenerator.XmlHelper.GetValue(xmlParameter, "ns0:Bytes");
                    int byteCount = 0;
                    // An unparsable Bytes value leaves byteCount at 0 and hits the debug hold. The
                    // parameter is still added and does not advance the offset.
                    if (!int.TryParse(strByteCount, out byteCount))
                        Utils.Dbg.DebugHold();
                    Type valueRawType = null;
                    // Matching ignores case via ToUpper, and each ENUM form shares the raw type of
                    // its plain integer form. ParamType must be present, because ToUpper is called
                    // on it.
                    switch(ParamType.ToUpper())
                    {
                        case "FLOAT":
                            valueRawType = typeof(float);
                            break;
                        case "ENUMU8":
                        case "U8":
                            valueRawType = typeof(byte);
                            break;
                        case "ENUMU16":
                        case "U16":
                            valueRawType = typeof(UInt16);
                            break;
                        case "ENUMU32":
                        case "U32":
                            valueRawType = typeof(UInt32);
                            break;
                        case "ENUMU64":
                        case "U64":
                            valueRawType = typeof(UInt64);
                            break;
                        case "I8":
                            valueRawType = typeof(char);
                            break;
                        case "I16":
                            valueRawType = typeof(Int16);
                            break;
                        case "I32":
                            valueRawType = typeof(Int32);
                            break;
                        default:
                            // Any type starting with ASCII is read as a string. Types that match
                            // no case keep a null ValueRawType.
                            if (ParamType.ToUpper().StartsWith("ASCII"))
                                valueRawType = typeof(string);
                            break;
                    }

                    command.ParameterList.Add(new Parameter()
                    {
                        ParameterId = ParameterId,
                        ByteIndex = byteIndex,
                        ByteCount = byteCount,
                        ValueRawType = valueRawType,
                        Range = ParamRange,
                        ModbusName = ParameterName
                    });

                    byteIndex += byteCount;
                }

                _CommandDefinition.Add(command);
            }
        }

        /// <summary>
        /// The name must match exactly, case included; returns null when no command has that name.
        /// </summary>
        public ModbusCommand FindCommandByName( string cmdName )
        {
            foreach (ModbusCommand modbusCommand in _CommandDefinition)
            {
                if (modbusCommand.CommandName == cmdName)
                    return modbusCommand;
            }

            return null;
        }

        /// <summary>
        /// Returns the first command, in document order, that holds a parameter with this id, so an
        /// id found in several commands resolves to the earliest.
        /// </summary>
        public ModbusCommand FindCommandForParameter(string parameterId)
        {
            foreach (ModbusCommand modbusCommand in _CommandDefinition)
            {
                foreach(var param in modbusCommand.ParameterList)
                    if (param.ParameterId == parameterId)
                        return modbusCommand;
            }

            return null;
        }

        /// <summary>
        /// Returns the empty string, not null, when the id is not found.
        /// </summary>
        public string ParameterIdToModbusParameter(string parameterId)
        {
            foreach (ModbusCommand modbusCommand in _CommandDefinition)
            {
                foreach (var param in modbusCommand.ParameterList)
                    if (param.ParameterId == parameterId)
                        return param.ModbusName;
            }

            return "";
        }
    }

    public class ModbusCommand
    {
        public string CommandName { get; private set; }
        /// <summary>
        /// RegisterStart is stored as written in the spec. RegisterStartBytes subtracts 1 and adds
        /// the offset, e.g. start 100 with offset 2 gives 101. It returns that value in
        /// BitConverter's host byte order, as QuantityBytes does.
        /// </summary>
        public UInt16 RegisterStart { get; private set; }
        public UInt16 Quantity { get; private set; }
        public List<Parameter> ParameterList { get; private set; }
        public bool CanWrite { get; private set; }
        public bool CanRead { get; private set; }

        // Funktionen zum Umwandeln der RegisterParameter in einzelne Bytes
        public byte[] RegisterStartBytes(UInt16 offset) { return BitConverter.GetBytes((UInt16)(RegisterStart - 1 + offset)); }
        public byte[] QuantityBytes() { return BitConverter.GetBytes(Quantity); }

        public ModbusCommand(string commandName, string registerStart, string quantity, string access)
        {
            CommandName = commandName;
            RegisterStart = UInt16.Parse(registerStart);
            Quantity = UInt16.Parse(quantity);
            ParameterList = new List<Parameter>();
            // The access text is checked for letters in either case. Any W makes the command
            // writable unless an S is also present, and any R makes it readable; e.g. "RW" gives
            // read and write, "RWS" only read.
            CanWrite = access.ToUpper().Contains("W") && !access.ToUpper().Contains("S");
            CanRead = access.ToUpper().Contains("R");
        }
    }
}
