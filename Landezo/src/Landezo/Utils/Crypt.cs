/*
 * Encrypts a string with AES in CBC mode and returns Base64, and Decrypt reverses this. Both
 * methods derive the same 32-byte key from the pass phrase and salt constants through
 * PasswordDeriveBytes, and both use the fixed ASCII initialization vector. Text from Encrypt
 * therefore decrypts only while all of these constants stay the same.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Landezo.Utils
{
    /// <summary>
    /// This class is to simple encrypt a string and return a base64 string
    /// The string may be stored in any text database
    /// </summary>
    internal class Crypt
    {
        /// <summary>
        /// AES works on 16-byte blocks, and CreateEncryptor and CreateDecryptor reject an IV of any
        /// other length, so changing the length of this string breaks both methods.
        /// </summary>
        private const string InitVector = "IV_PLACEHOLDER16"; // must be 16 bytes (1 byte = 8bit = 1 char)
        private const string PassPhrase = "PASSPHRASE_PLACEHOLDER";        // can be any string
        private const string SaltValue = "SALT_PLACEHOLDER";        // can be any string
        private const string HashAlgorithm = "SHA1";
        private const int PasswordIterations = 2;                  // can be any number
        /// <summary>
        /// 256 / 8 gives 32 key bytes, that is AES-256; changing this value changes the key, so
        /// text encrypted earlier no longer decrypts.
        /// </summary>
        private const int KeySize = 256;                // can be 192 or 128

        public static string Encrypt(string plainText)
        {
            var initVectorBytes = Encoding.ASCII.GetBytes(InitVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(SaltValue);
            // The plain text is UTF-8 encoded while the IV and salt use ASCII, and Decrypt decodes
            // with UTF-8 so the text round-trips.
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            var password = new PasswordDeriveBytes(PassPhrase, saltValueBytes, HashAlgorithm, PasswordIterations);
            var keyBytes = password.GetBytes(KeySize / 8);
            var symmetricKey = new AesCryptoServiceProvider { Mode = CipherMode.CBC };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
            var memoryStream = new MemoryStream();
            var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // FlushFinalBlock pads and writes the last block, so a 5-byte input yields 16 bytes of
            // cipher text and 24 Base64 characters.
            cryptoStream.FlushFinalBlock();
            var cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            var cipherText = Convert.ToBase64String(cipherTextBytes);
            return cipherText;
        }

        public static string Decrypt(string cipherText)
        {
            var initVectorBytes = Encoding.ASCII.GetBytes(InitVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(SaltValue);
            var cipherTextBytes = Convert.FromBase64String(cipherText);
            var password = new PasswordDeriveBytes(PassPhrase, saltValueBytes, HashAlgorithm, PasswordIterations);
            var keyBytes = password.GetBytes(KeySize / 8);
            var symmetricKey = new AesCryptoServiceProvider { Mode = CipherMode.CBC };
            var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Padded cipher text is never shorter than the plain text, so a buffer of its length
            // is large enough, and decryptedByteCount trims off the unused tail.
            var plainTextBytes = new byte[cipherTextBytes.Length];
            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            var plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
            return plainText;
        }

    }
}
