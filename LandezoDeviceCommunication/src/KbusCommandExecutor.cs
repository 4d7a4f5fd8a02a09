/*
 * Runs named KBUS commands on a transmitter and decodes the replies into named fields. Exec looks
 * up the command's slot and index and builds the request frame through KbusCommandList.Args. It
 * sends the frame through ITransmitter.Command and slices the reply by the command's parameter
 * rows. The object[] overload first packs typed arguments into bytes using the per-parameter
 * lengths. ExecRaw sends the same way but returns the reply bytes undecoded.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Landezo.DeviceCommunication
{
    public static class KbusCommandExecutor
    {
        /// <summary>
        /// Captured once, when this class is first used, so a later KbusCommandList.Set does not
        /// change the list used here.
        /// </summary>
        private static readonly KbusCommandList KbusCommands = KbusCommandList.Get;


        public static KbusCommandResult Exec(ITransmitter communication, byte kbusAddress, string cmd)
        {
            return Exec(communication, kbusAddress, cmd, new byte[0], false);
        }


        public static KbusCommandResult Exec(ITransmitter communication, byte kbusAddress, 
            string cmd, byte[] args, bool writeAccess)
        {
            // A null transmitter gives null rather than an error result.
            if (communication == null) return null;

            var commandBytes = communication.Command(KbusCommands.Args(cmd, args, kbusAddress), writeAccess);

            return BuildKbusCommandResult(commandBytes, cmd);
        }

        public static byte[] ExecRaw(ITransmitter communication, byte kbusAddress,
            string cmd, byte[] args, bool writeAccess)
        {
            if (communication == null) return null;

            var commandBytes = communication.Command(KbusCommands.Args(cmd, args, kbusAddress), writeAccess);

            return commandBytes;
        }


        public static KbusCommandResult Exec(ITransmitter communication, byte kbusAddress, 
            string cmd, object[] args, bool writeAccess)
        {
            var sensorCommand = KbusCommands.GetByName(cmd);

            // An unknown name gives an error result named "UNDEFINED" instead of the command name.
            if (sensorCommand == null)
                return new KbusCommandResult(true, "UNDEFINED");

            var result = new KbusCommandResult(false, cmd);

            // Fewer arguments than parameter rows is an error; extra arguments are ignored.
            if (sensorCommand.Args.Length > args.Length)
            {
                Trace.TraceError(string.Format("{0}: Wrong number of arguments.)", cmd));
                result.IsErrorResult = true;
                return result;
            }

            byte[] data = new byte[0];
            for (int i = 0; i < sensorCommand.Args.Length; i++)
            {
                int len = sensorCommand.GetByteLengthOfParameter(i);
                if (len == -1)
                {
                    Trace.TraceError("Byte length of kbus command could not be determined.");
                    result.IsErrorResult = true;
                    return result;
                }

                try
                {
                    int offset = data.Length;
                    // Arguments are packed back to back in row order, ignoring each row's offset,
                    // so two rows of length 1 give a 2-byte payload. Resize fills the new bytes
                    // with zero, so a null from the converter leaves that parameter zeroed.
                    Array.Resize(ref data, data.Length + len);
                    byte[] tmp = ByteArrayConverter.GetBytes(args[i], len);
                    if (tmp != null)
                        tmp.CopyTo(data, offset);
                }
                catch (ArgumentException e)
                {
                    Trace.TraceError(cmd + ": " + e.Message);
                    result.IsErrorResult = true;
                    return result;
                }
            }

            return Exec(communication, kbusAddress, cmd, data, writeAccess);
        }


        public static KbusCommandResult BuildKbusCommandResult(byte[] data, string cmdName)
        {
            var result = new KbusCommandResult(false, cmdName)
            {
                RawData = data
            };

            // A null reply yields a fresh error result, without RawData.
            if (data == null)
            {
                Trace.TraceError("command returned no data: " + cmdName);

                return new KbusCommandResult(true, cmdName);
            }

            try
            {
                foreach (var command in KbusCommands.KBusCommandList)
                {
                    // Every command whose name matches, with case ignored, contributes its rows,
                    // not just the first match.
                    if (!command.Name.Equals(cmdName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (var msg in command.Args)
                    {
                        if (msg.Length < 2) continue;
                        var offset = (int)msg[0];
                        var length = (int)msg[1];

                        // A slice that runs past the end is clipped: with 3 data bytes, row {2, 4}
                        // reads only byte 2, while row {5, 1} has no bytes left and stores a
                        // single zero byte.
                        if (offset + length > data.Length)
                        {
                            length = data.Length - offset;
                        }
                        if (length <= 0)
                        {
                            result.Add((string)msg[2], new byte[1]);
                            continue;
                        }

                        var read = new byte[length];
                        for (int j = 0; j < length; j++)
                        {
                            read[j] = data[offset + j];
                        }
                        result.Add((string)msg[2], read);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception here, such as a row with no field name or a repeated field name
                // rejected by Dictionary.Add, is logged, and the partly filled result is returned
                // without an error flag.
                Trace.TraceError(string.Format("data format error, command {0}: {1}", cmdName, e.Message));
            }
            return result;
        }

    }
    //
}
// namespace
