/*
 * Computes an 8-bit CRC over a byte sequence with a 256-entry lookup table, built once from the
 * divisor constant, processing bits most significant first. Checksum takes a seed byte, so callers
 * can start separate checksum families from different values. The nested test class only feeds a
 * fixed sample array through Checksum and prints the result.
 */
using System;

namespace DORRIRIO.KeyModul
{
    internal class CalcCrc
    {
        private const int Crc8 = 0xd5;

        // ReSharper disable once MemberCanBePrivate.Global
        public static byte Checksum(byte start, params byte[] val)
        {
            if (val == null)
            {
                return 0;
            }
            var crc = start;
            foreach (var d in val)
            {
                // The running CRC is XORed with the next byte, and the table entry for that index
                // replaces eight shift-and-divide steps; an empty array returns the seed
                // unchanged.
                crc = Table[crc ^ d];
            }
            return crc;
        }

        private static byte[] GenerateTable()
        {
            var crcTable = new byte[256];

            for (var i = 0; i < 256; ++i)
            {
                var curByte = i;
                for (var j = 0; j < 8; ++j)
                {
                    if ((curByte & 0x80) != 0)
                    {
                        curByte = (curByte << 1) ^ Crc8;
                    }
                    else
                    {
                        curByte <<= 1;
                    }
                }
                // curByte is an int and grows past eight bits, but left shifts never move high
                // bits down and the cast keeps only the low byte; for i = 1, seven plain shifts
                // reach 0x80 and the eighth gives 0x100 ^ 0xD5 = 0x1D5, stored as 0xD5.
                crcTable[i] = (byte)curByte;
            }
            return crcTable;
        }

        private static readonly byte[] Table = GenerateTable();

        public class Crc8Test
        {
            public static void RunSnippet()
            {
                var arr = new byte[] { 0xEE, 0x01, 0x13, 0x01, 0x06, 0x1C, 0x00, 0x20, 0x1D, 0x00, 0x00 };
                var crcVal = CalcCrc.Checksum(0, arr);
                Wl(crcVal);
            }

            public static void Main()
            {
                try {
                  RunSnippet();
                } catch (Exception e) {
                    var error = string.Format("---\nThe following error occurred while executing the snippet:\n{0}\n---", e);
                    Console.WriteLine(error);
                }
            }

            private static void Wl(object text, params object[] args)
            {
                // The first argument is used as a format string for args.
                Console.WriteLine(text.ToString(), args);
            }
        }
    }
}
