/*
 * Turns five 7-bit numbers into a 20-character licence key and back. The numbers are written twice
 * into a 100-bit buffer, the first 70 bits are flipped by a 22-bit random mask stored right after
 * them, and an 8-bit CRC seeded per target closes the key. Each 5-bit group becomes one of 32
 * characters, printed in four dash-separated blocks, and extraction checks the CRC, removes the
 * mask and requires both copies to agree. A second encoding XORs the whole buffer with a fixed
 * 32-bit pattern and is what TrySetKey and TryGetKey write to and read from the key file. All
 * methods of one instance share the _key buffer, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DORRIRIO.KeyModul
{
    public class KeyHelper
    {
        /// <summary>
        /// The value picks the CRC seed in GetCrcStartFromTarget, so a key made for one target
        /// fails the CRC check under a target whose seed differs.
        /// </summary>
        public enum Target
        {
            MemoSuite, Progalog,
            // The one target of this program: the licence dialog checks a key as LANDEZO, the start
            // (License.Load) as PARALYDIRECT, so both names stand for the same value.
            LANDEZO,
            PARALYDIRECT = LANDEZO
        }

        public const string VersionString = "1.0.4";
        public static string MemoSuite = Target.MemoSuite.ToString();
        public static string Progalog = Target.Progalog.ToString();

        private const int DigitLen = 5;
        private const int NbrOfDigits = 20;
        /// <summary>
        /// Bit layout of a key: bits 0 to 69 hold ten 7-bit fields (the five values, then the same
        /// five again), bits 70 to 91 the random mask and bits 92 to 99 the CRC; 20 digits of 5
        /// bits give exactly these 100 bits.
        /// </summary>
        private const int KeyLen = 20 * 5;
        private const int FieldLen = 7;
        private const int NbrOfFields = 5;
        private const int CrcLen = 8;
        /// <summary>
        /// Working buffer for one key, overwritten by every public operation; TryFillKey writes
        /// only the bits of the digits it reads, so the content is meaningful only after a complete
        /// fill.
        /// </summary>
        private readonly bool[] _key = new bool[KeyLen];

        /// <summary>
        /// 100 - 8 - 22 = 70, the first bit after the ten fields, where TryExtractKey reads the
        /// mask from.
        /// </summary>
        private const int RandPos = KeyLen - CrcLen - RandLen;

        private const int RandLen = 22;

        // Length of key components (versions for example)
        private const int PayLoadLen = NbrOfFields * 2 * FieldLen + RandLen;

        // Static reinitiated every app start random number
        private static readonly Random Rng = new Random((int)DateTime.Now.Ticks);

        // persistent store additonally to scramble the key and make it hard to patch key memory occurrence
        private const int PersistentStoreKey = 0x3234b92f;

        // Blacklist for the key to go live
        private static readonly List<string> BlackList = new List<string>()
        {
            // One used key for test
            "5R4EM-2GXS7-WL7UE-R4EPL",

            // Reserved keys
            "MMHYQ-K3UQB-BBZBN-MHYAZ",
            "BN1K8-63AKN-9BSPC-J1KE8",
            "SZCF1-GGR6W-X68HR-UCF1Z",
            "LT3JB-TC6FA-GJ96K-Y3JPC",
            "DZL4Q-EGGRP-XSJUE-UL48R",
            "SLKL3-ZBG7W-CUAHR-QKL1W",
            "CFEE9-ANME6-NM7NB-BEEK3",
            "KMZEE-3YPSA-RXP8L-HZE8F",
            "HLKW7-YBLQR-CCF3J-QKWWM",
            "PZCKW-FG9PU-X6AFQ-UCKDC",
            "FTERL-AQ487-X5WRD-TERSU",
        };

        /// <summary>
        /// Joined to the caller's directory with '/'.
        /// </summary>
        private const string KeyFileName = "appl.key";

        /// <summary>
        /// Returns false for any value outside 0 to 127, since each goes into a 7-bit field.
        /// Because the mask is random, repeated calls give different keys for the same values, and
        /// a blacklisted result triggers a new attempt with fresh random bits.
        /// </summary>
        public bool TryGenerateKey(Target target, int major, int minor, int build, int feature, int reserved, out string key)
        {
            key = string.Empty;

            // Each int below very max int 128 (7 bits)
            if (major < 0 || major > 127)
                return false;
            if (minor < 0 || minor > 127)
                return false;
            if (build < 0 || build > 127)
                return false;
            if (feature < 0 || feature > 127)
                return false;
            if (reserved < 0 || reserved > 127)
                return false;

            var nbr = 0;

            // Fill the major into 7 bits despite the data is held in bits
            if (!TryFillBits(GetBoolArrFromField((byte)major), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)minor), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)build), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)feature), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)reserved), FieldLen, _key, nbr++ * FieldLen))
                return false;

            // The second copy lets TryExtractKey reject a key whose field bits were altered, since
            // both halves must decode to the same values.
            if (!TryFillBits(GetBoolArrFromField((byte)major), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)minor), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)build), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)feature), FieldLen, _key, nbr++ * FieldLen))
                return false;

            if (!TryFillBits(GetBoolArrFromField((byte)reserved), FieldLen, _key, nbr++ * FieldLen))
                return false;

            // nbr counted ten fields, so it becomes bit position 70, the start of the mask.
            nbr *= FieldLen;

            var random = GenerateRandom(RandLen);
            if (!TryFillBits(random, RandLen, _key, nbr))
                return false;
            // The mask is first written in clear at bits 70 to 91 and then XORed into bits 0 to 69
            // cyclically: field bit i is flipped when mask bit i % 22 is set, so bit 22 uses mask
            // bit 0.
            ApplyRandom(random, 0, nbr, _key);
            nbr += RandLen;

            // Calc a CRC on the key, we can ensure consistency later on
            var crc = CalcCrc.Checksum(GetCrcStartFromTarget(target), GetBytesFromBool(_key, 0, nbr));

            // The CRC covers all 92 bits after masking, packed eight per byte into 12 bytes, so
            // the mask bits are protected as well.
            if (!TryFillBits(GetBoolArrFromCrc(crc), CrcLen, _key, nbr))
                return false;

            nbr += CrcLen;

            // nbr is 92 + 8 = 100 here; any other value means the layout constants no longer add
            // up to KeyLen.
            if (nbr != KeyLen)
                return false;

            if (!TryGetStringKey(_key, out key))
                return false;

            // Each retry draws a new mask from Rng, so a different key comes out.
            if (IsBlackListed(key))
            {
                // Try to generate new key
                return TryGenerateKey(target, major, minor, build, feature, reserved, out key);
            }

            return true;
        }

        /// <summary>
        /// Reverses TryGenerateKey on the shared buffer. All outputs stay -1 if parsing or the CRC
        /// check fails, but once the mask is removed they are set before the copies are compared,
        /// so a false result can come with filled values.
        /// </summary>
        public bool TryExtractKey(Target target, string key, out int major, out int minor, out int build, out int feature, out int reserved)
        {
            major = minor = build = feature = reserved = -1;

            if (!TryFillKey(key))
                return false;

            // The same seed as in generation is needed; the CRC runs over bits 0 to 91.
            var crc = CalcCrc.Checksum(GetCrcStartFromTarget(target), GetBytesFromBool(_key, 0, PayLoadLen));
            // GetBytesFromBool over 8 bits yields one byte whose bit 0 is key bit 92.
            var cs = GetBytesFromBool(_key, PayLoadLen, CrcLen)[0];
            if (crc != cs)
                return false;

            var random = new bool[RandLen];
            if (!TryFillBits(_key, RandPos, RandLen, random, 0))
                return false;

            // XORing with the same mask again restores each field bit, changing _key in place.
            ApplyRandom(random, 0, RandPos, _key);

            var nbr = 0;

            // Each field is read as 7 bits, least significant first, giving 0 to 127.
            major = GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0];
            minor = GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0];
            build = GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0];
            feature = GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0];
            reserved = GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0];

            // Now verify that the extracted key matches the one directly under the key
            if (GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0] != major)
                return false;
            if (GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0] != minor)
                return false;
            if (GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0] != build)
                return false;
            if (GetBytesFromBool(_key, nbr++ * FieldLen, FieldLen)[0] != feature)
                return false;
            if (GetBytesFromBool(_key, nbr * FieldLen, FieldLen)[0] != reserved)
                return false;

            return true;

        }

        /// <summary>
        /// True only when the key parses, matches the target's CRC and both copies agree; the
        /// extracted values are discarded.
        /// </summary>
        public bool VerifyKey(Target target, string key)
        {
            int major, minor, build, feature, reserved;
            return (TryExtractKey(target, key, out major, out minor, out build, out feature, out reserved));
        }

        // For the production we use _key file, not the real key!

        public bool TrySetKey(Target target, string key, string directoryName)
        {
            // Only keys that pass VerifyKey are written, and in the XOR-encoded form rather than
            // as typed; an existing file is replaced and any IO error turns into false.
            string poisenedKey;
            if (!TryEncodePoisenedKey(target, key, out poisenedKey))
                return false;

            StreamWriter writer = null;

            try
            {
                writer = File.CreateText(directoryName + '/' + KeyFileName);
                writer.WriteLine(poisenedKey);
            }
            catch (Exception)
            {
                // Ignore what went wrong in this case, we can throw a File Exception out but not easier to consume
                return false;
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Reads only the first line of the file; a missing file, an IO error, or an encoded key
        /// that fails to decode or verify gives false.
        /// </summary>
        public bool TryGetKey(Target target, out string key, string directoryName)
        {
            key = string.Empty;

            StreamReader reader = null;
            string poisenedKey;

            try
            {
                reader = File.OpenText(directoryName + '/' + KeyFileName);
                // ReadLine gives null for an empty file, which TryFillKey then rejects.
                poisenedKey = reader.ReadLine();
            }
            catch (Exception)
            {
                // Ignore what went wrong in this case, we can throw a File Exception out but not easier to consume
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

            if (!TryDecodePoisenedKey(target, poisenedKey, out key))
                return false;

            return true;
        }

        /// <summary>
        /// The return value only says whether the key could be parsed; the licence decision is in
        /// ok, which is true when the application's major is at most the key's, the features match
        /// exactly and the key is not blacklisted. Example: a key with major 3 accepts applMajor 1
        /// to 3 but not 4.
        /// </summary>
        public bool TryVerifyKeyAgainsAppl(Target target, string key, int applMajor, int applMinor, int applBuild, int applFeature, out bool ok)
        {
            ok = false;

            int major, minor, build, feature, reserved;

            if (!TryExtractKey(target, key, out major, out minor, out build, out feature, out reserved))
                return false;

            if (applMajor <= major)
            {
                    if (applFeature == feature)
                    {
                        if (!IsBlackListed(key))
                        {
                            ok = true;
                        }
                    }
            }

            return true;
        }

        /// <summary>
        /// Rejects keys that do not verify, then XORs all 100 bits with the 32 bits of
        /// PersistentStoreKey, repeating them every 32 bits, and emits 20 characters without
        /// dashes.
        /// </summary>
        public bool TryEncodePoisenedKey(Target target, string key, out string poisenedKey)
        {
            poisenedKey = string.Empty;

            if (!VerifyKey(target, key))
                return false;

            if (!TryFillKey(key))
                return false;

            ApplyRandom(GetBoolArrFromInt(PersistentStoreKey), 0, _key.Length, _key);

            var sb = new StringBuilder();

            for (var i = 0; i < _key.Length; i += DigitLen)
            {
                char digit;
                if (!TryGetDigitFromBoolArr(_key, i, out digit))
                    return false;
                sb.Append(digit);
            }

            poisenedKey = sb.ToString();

            return true;
        }

        /// <summary>
        /// The same XOR as in TryEncodePoisenedKey restores the original bits, which are then
        /// formatted with dashes and must verify for the target.
        /// </summary>
        public bool TryDecodePoisenedKey(Target target, string poisenedKey, out string key)
        {
            key = string.Empty;

            if (!TryFillKey(poisenedKey))
                return false;

            ApplyRandom(GetBoolArrFromInt(PersistentStoreKey), 0, _key.Length, _key);

            if (!TryGetStringKey(_key, out key))
                return false;

            if (!VerifyKey(target, key))
                return false;

            return true;
        }

        #region KeyHelperCalls

        /// <summary>
        /// Exact, case-sensitive match against the dashed form that TryGetStringKey produces, so a
        /// key in lower case or without dashes is not found.
        /// </summary>
        public static bool IsBlackListed(string key)
        {
            return BlackList.Contains(key);
        }

        #endregion

        #region InternalKehyHelpers

        /// <summary>
        /// Accepts upper or lower case and ignores spaces, tabs and dashes anywhere. It succeeds
        /// only with exactly 20 digit characters, each written as 5 bits at position 5 times its
        /// index; a 21st digit already fails in TryFillBits, because bit 100 is past the buffer.
        /// </summary>
        private bool TryFillKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            var nbr = 0;

            foreach (var c in key.ToCharArray())
            {
                byte outVal;
                if (!TryGetDigitForChar(c, out outVal))
                {
                    return false;
                }

                // byte.MaxValue marks a separator, which uses no bits.
                if (outVal == byte.MaxValue)
                {
                    continue;
                }

                var digit = GetBoolArrFromDigit(outVal);
                if (!TryFillBits(digit, DigitLen, _key, nbr * DigitLen))
                {
                    return false;
                }
                nbr++;
                if (nbr > NbrOfDigits)
                {
                    return false;
                }
            }

            return nbr == NbrOfDigits;
        }

        private static bool[] GetBoolArrFromDigit(byte b)
        {
            return GetBoolArrFromByte(b, DigitLen);
        }

        private static bool[] GetBoolArrFromField(byte b)
        {
            return GetBoolArrFromByte(b, FieldLen);
        }

        private static bool[] GetBoolArrFromCrc(byte b)
        {
            return GetBoolArrFromByte(b, CrcLen);
        }

        /// <summary>
        /// Bit i of the result is bit i of b, least significant first; only the low len bits are
        /// kept, so 0x85 with len 7 drops its top bit.
        /// </summary>
        private static bool[] GetBoolArrFromByte(byte b, int len)
        {
            var o = new bool[len];
            for (var i = 0; i < o.Length; i++)
            {
                o[i] = (((b >> i) & 0x01) == 1);
            }
            return o;
        }

        /// <summary>
        /// Same order as GetBoolArrFromByte over all 32 bits; the sign bit lands in element 31.
        /// </summary>
        private static bool[] GetBoolArrFromInt(int i)
        {
            var b = new bool[32];
            for (var j = 0; j < b.Length; j++)
            {
                b[j] = (((i >> j) & 0x01) == 1);
            }
            return b;
        }

        /// <summary>
        /// Maps an alphabet of 32 characters (1 to 9, then the letters without I, O and V) to the
        /// values 0 to 31 in order; separators give byte.MaxValue and any other character fails.
        /// </summary>
        private static bool TryGetDigitForChar(char c, out byte bits)
        {
            c = Char.ToUpper(c);
            bits = 0;

            switch (c)
            {
                case '1':
                    bits = 0x00;
                    break;
                case '2':
                    bits = 0x01;
                    break;
                case '3':
                    bits = 0x02;
                    break;
                case '4':
                    bits = 0x03;
                    break;
                case '5':
                    bits = 0x04;
                    break;
                case '6':
                    bits = 0x05;
                    break;
                case '7':
                    bits = 0x06;
                    break;
                case '8':
                    bits = 0x07;
                    break;
                case '9':
                    bits = 0x08;
                    break;
                case 'A':
                    bits = 0x09;
                    break;
                case 'B':
                    bits = 0x0A;
                    break;
                case 'C':
                    bits = 0x0B;
                    break;
                case 'D':
                    bits = 0x0C;
                    break;
                case 'E':
                    bits = 0x0D;
                    break;
                case 'F':
                    bits = 0x0E;
                    break;
                case 'G':
                    bits = 0x0F;
                    break;
                case 'H':
                    bits = 0x10;
                    break;
                case 'J':
                    bits = 0x11;
                    break;
                case 'K':
                    bits = 0x12;
                    break;
                case 'L':
                    bits = 0x13;
                    break;
                case 'M':
                    bits = 0x14;
                    break;
                case 'N':
                    bits = 0x15;
                    break;
                case 'P':
                    bits = 0x16;
                    break;
                case 'Q':
                    bits = 0x17;
                    break;
                case 'R':
                    bits = 0x18;
                    break;
                case 'S':
                    bits = 0x19;
                    break;
                case 'T':
                    bits = 0x1A;
                    break;
                case 'U':
                    bits = 0x1B;
                    break;
                case 'W':
                    bits = 0x1C;
                    break;
                case 'X':
                    bits = 0x1D;
                    break;
                case 'Y':
                    bits = 0x1E;
                    break;
                case 'Z':
                    bits = 0x1F;
                    break;
                case ' ':
                case '\t':
                case '-':
                    bits = byte.MaxValue;
                    break;
                default:
                    return false;
            }

            return true;
        }

        private static bool TryFillBits(bool[] source, int len, bool[] target, int startTarget)
        {
            return TryFillBits(source, 0, len, target, startTarget);
        }

        /// <summary>
        /// Copies len elements, and returns false without copying when either range would run past
        /// the end of its array.
        /// </summary>
        private static bool TryFillBits(bool[] source, int startSource, int len, bool[] target, int startTarget)
        {
            if (startTarget + len > target.Length)
            {
                return false;
            }
            if (startSource + len > source.Length)
            {
                return false;
            }

            for (var i = 0; i < len; i++)
            {
                target[startTarget + i] = source[startSource + i];
            }

            return true;
        }

        private static bool TryGetStringKey(bool[] keyArr, out string key)
        {
            key = string.Empty;

            var sb = new StringBuilder();

            for (var i = 0; i < keyArr.Length; i += DigitLen)
            {
                char digit;
                if (!TryGetDigitFromBoolArr(keyArr, i, out digit))
                    return false;
                sb.Append(digit);
                // i % 25 == 20 holds at bits 20, 45, 70 and 95, and i + 5 < 100 excludes the last,
                // so four blocks of five come out.
                if (i % (5 * DigitLen) == (5 * DigitLen) - DigitLen && i + DigitLen < keyArr.Length)
                    sb.Append("-");
            }

            key = sb.ToString();

            return true;
        }

        /// <summary>
        /// Reads 5 bits, least significant first, into 0 to 31 and maps them back through the same
        /// alphabet as TryGetDigitForChar.
        /// </summary>
        private static bool TryGetDigitFromBoolArr(bool[] key, int start, out char digit)
        {
            byte outVal = 0;

            for (var i = 0; i < DigitLen; i++)
            {
                if (key[start + i])
                {
                    outVal |= (byte)(0x01 << i);
                }
            }

            switch (outVal)
            {
                case 0x00:
                    digit = '1';
                    return true;

                case 0x01:
                    digit = '2';
                    return true;
                case 0x02:
                    digit = '3';
                    return true;
                case 0x03:
                    digit = '4';
                    return true;
                case 0x04:
                    digit = '5';
                    return true;
                case 0x05:
                    digit = '6';
                    return true;
                case 0x06:
                    digit = '7';
                    return true;
                case 0x07:
                    digit = '8';
                    return true;
                case 0x08:
                    digit = '9';
                    return true;
                case 0x09:
                    digit = 'A';
                    return true;
                case 0x0A:
                    digit = 'B';
                    return true;
                case 0x0B:
                    digit = 'C';
                    return true;
                case 0x0C:
                    digit = 'D';
                    return true;
                case 0x0D:
                    digit = 'E';
                    return true;
                case 0x0E:
                    digit = 'F';
                    return true;
                case 0x0F:
                    digit = 'G';
                    return true;
                case 0x10:
                    digit = 'H';
                    return true;
                case 0x11:
                    digit = 'J';
                    return true;
                case 0x12:
                    digit = 'K';
                    return true;
                case 0x13:
                    digit = 'L';
                    return true;
                case 0x14:
                    digit = 'M';
                    return true;
                case 0x15:
                    digit = 'N';
                    return true;
                case 0x16:
                    digit = 'P';
                    return true;
                case 0x17:
                    digit = 'Q';
                    return true;
                case 0x18:
                    digit = 'R';
                    return true;
                case 0x19:
                    digit = 'S';
                    return true;
                case 0x1A:
                    digit = 'T';
                    return true;
                case 0x1B:
                    digit = 'U';
                    return true;
                case 0x1C:
                    digit = 'W';
                    return true;
                case 0x1D:
                    digit = 'X';
                    return true;
                case 0x1E:
                    digit = 'Y';
                    return true;
                case 0x1F:
                    digit = 'Z';
                    return true;
                default:
                    digit = ' ';
                    return false;
            }
        }

        /// <summary>
        /// Each bit comes from the parity of the shared Rng, so keys made in one run draw from one
        /// sequence.
        /// </summary>
        private static bool[] GenerateRandom(int randLen)
        {
            var random = new bool[randLen];

            for (var i = 0; i < randLen; i++)
            {
                random[i] = (Rng.Next() % 2 == 0);
            }
            return random;
        }

        /// <summary>
        /// XORs key[start..stop) with random, repeating random by the offset from start; applying
        /// it twice with the same mask restores the key.
        /// </summary>
        private static void ApplyRandom(bool[] random, int start, int stop, bool[] key)
        {
            for (var i = 0; i < stop - start; i++)
            {
                if (random[i % random.Length])
                {
                    key[start + i] = !(key[start + i]);
                }
            }
        }

        /// <summary>
        /// Packs len bits into (len + 7) / 8 bytes, bit i going to byte i / 8 at position i % 8; 92
        /// bits give 12 bytes, the last holding 4 bits.
        /// </summary>
        private static byte[] GetBytesFromBool(bool[] source, int startSource, int len)
        {
            var arr = new byte[(len + 7) / 8];

            for (var i = 0; i < len; i++)
            {
                if (source[startSource + i])
                {
                    arr[i / 8] |= (byte)(arr[i / 8] | (0x01 << (i % 8)));
                }
            }

            return arr;
        }

        /// <summary>
        /// MemoSuite seeds the CRC with 0 and Progalog with 1; every other value, LANDEZO and
        /// PARALYDIRECT included, falls through to 0.
        /// </summary>
        private static byte GetCrcStartFromTarget(Target target)
        {
            switch (target)
            {
                case Target.MemoSuite:
                    return 0;

                case Target.Progalog:
                    return 1;
            }
            return 0;
        }

        #endregion
    }
}
