/*
 * Holds the table of KBUS command definitions, loaded by XML deserialization, and builds request
 * frames from it. Get lazily creates one shared instance from KbusCommands.xml in the application
 * directory, and Set replaces that instance. If loading fails for any reason, the error is logged
 * and the single built-in sample command remains; DumpSample can write this out as a template
 * file. Args resolves a command name to its slot and index and prefixes the caller's bytes with
 * the bus address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace Landezo.DeviceCommunication
{
    public class KbusCommandList
    {
        /// <summary>
        /// This default content survives a failed load, so lookups still work against the sample
        /// entry.
        /// </summary>
        public KbusCommand[] KBusCommandList = new KbusCommand[] { new KbusCommand() };

        public string KbusCommandFilePath { get; set; }

        private readonly string _xmlSampleFilePath = AppDomain.CurrentDomain.BaseDirectory + @"\KbusSampleCommands.xml";

        private static KbusCommandList _instance;

        public static KbusCommandList Get
        {
            // Created on first read with the default file path; a later Set affects only the Get
            // calls that come after it.
            get { return _instance ?? (_instance = new KbusCommandList(null)); }
        }

        public static KbusCommandList Set
        {
            set { _instance = value; }
        }


        public KbusCommandList(string kbusCommandFilePath)
        {
            try
            {
                if (kbusCommandFilePath != null)
                    KbusCommandFilePath = kbusCommandFilePath;
                else
                    KbusCommandFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KbusCommands.xml");
                var x = new XmlSerializer(KBusCommandList.GetType());
                var reader = new StreamReader(KbusCommandFilePath);
                KBusCommandList = (KbusCommand[]) x.Deserialize(reader);
                reader.Close();
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
            }
        }


        public void DumpSample()
        {
            try
            {
                var x = new XmlSerializer(KBusCommandList.GetType());
                var tw = new StreamWriter(_xmlSampleFilePath);
                x.Serialize(tw, KBusCommandList);
                tw.Close();
                Trace.WriteLine("Sample commands dumped to: " + _xmlSampleFilePath);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
            }
        }


        public KbusCommand GetByName(string name)
        {
            foreach (var command in KBusCommandList)
            {
                if (command.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return command;
                }
            }

            return null;
        }


        /// <summary>
        /// Returns {0xff, 0xff} when the name is not found; Args checks only the first byte, so a
        /// command defined with slot 0xff is also treated as undefined.
        /// </summary>
        private byte[] _SlotIndexByName(string name)
        {
            // error
            var result = new byte[] {0xff, 0xff};

            foreach (var command in KBusCommandList)
            {
                if (command.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    result[0] = command.Slot;
                    result[1] = command.Index;

                    return result;
                }
            }

            return result;
        }


        public byte[] Args(string commandName, byte[] commandArgs, byte kbusAddress)
        {
            var slotIndex = _SlotIndexByName(commandName);

            if (slotIndex[0] == 0xff)
            {
                Trace.TraceError(string.Format("undefined KBus command '{0}'.", commandName));
                // Returns null for an unknown name; KbusCommandExecutor passes this null on to the
                // transmitter unchanged.
                return null;
            }

            var commandLengthArgs = commandArgs == null ? 0 : commandArgs.Length;
            // The frame layout is address, slot, index, then the arguments: address 5 with slot 1,
            // index 1 and no arguments gives {5, 1, 1}.
            var command = new byte[3 + commandLengthArgs];
            command[0] = kbusAddress;
            slotIndex.CopyTo(command, 1);
            if (commandArgs != null)
            {
                commandArgs.CopyTo(command, 3);
            }

            return command;
        }
    }
    // class
}
// namespace
