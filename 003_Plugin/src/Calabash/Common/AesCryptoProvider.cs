/*
 * Encrypts and decrypts strings with AES, using a key and IV both derived from one pass-phrase,
 * and carries the ciphertext as uppercase hex. Encrypt and Decrypt derive the same key material on
 * each call. A provider built with the same pass-phrase therefore reverses the other's output.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Calabash.Common
{

    public class AesCryptoProvider
    {
        public string Key { get; }

        public AesCryptoProvider(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Output is padded to 16-byte blocks, two hex
        /// digits per byte. "hello" (5 bytes) becomes one block, or 32 hex characters; a 16-byte
        /// input takes two blocks, or 64 characters.
        /// </summary>
        public string Encrypt(string val)
        {
            var result = string.Empty;
            if (string.IsNullOrEmpty(val))
            {
                return result;
            }
            using (var aes = new AesManaged())
            {
                var inputArray = Encoding.UTF8.GetBytes(val);
                GeneralKeyIv(Key, out var tempKey, out var tempIv);
                aes.Key = tempKey;
                aes.IV = tempIv;
                using (var ms = new MemoryStream())
                {
                    using (var cStream = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputArray, 0, inputArray.Length);
                        cStream.FlushFinalBlock();

                        result = BytesToHex(ms.ToArray());
                    }
                }
            }
            return result;
        }

        public string Decrypt(string val)
        {
            // Null or empty text decrypts to an empty string, matching what Encrypt returns for
            // empty input.
            if (string.IsNullOrEmpty(val))
            {
                return "";
            }
            using (var aes = new AesManaged())
            {
                var inputArray = HexToBytes(val);
                GeneralKeyIv(Key, out var tempKey, out var tempIv);
                aes.Key = tempKey;
                aes.IV = tempIv;
                using (var ms = new MemoryStream())
                {
                    using (var cStream = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cStream.Write(inputArray, 0, inputArray.Length);
                        cStream.FlushFinalBlock();

                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
        }


        /// <summary>
        /// SHA-256 yields 32 bytes for an AES-256 key, and MD5 yields 16 bytes, one AES block, for
        /// the IV. Both come from the UTF-8 bytes of the same string.
        /// </summary>
        private void GeneralKeyIv(string keyStr, out byte[] key, out byte[] iv)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(keyStr);
            key = SHA256.Create().ComputeHash(keyBytes);
            iv = MD5.Create().ComputeHash(keyBytes);
        }


        private string BytesToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
        /// <summary>
        /// Spaces are stripped first, so "0A 1B" reads as two bytes; a pair that is not hex becomes
        /// 0.
        /// </summary>
        private byte[] HexToBytes(string mHex)
        {
            mHex = mHex.Replace(" ", "");
            if (mHex.Length <= 0) return null;
            var returnBytes = new byte[mHex.Length / 2];
            for (var i = 0; i < mHex.Length; i += 2)
            {
                if (!byte.TryParse(mHex.Substring(i, 2), NumberStyles.HexNumber, null, out returnBytes[i / 2]))
                {
                    returnBytes[i / 2] = 0;
                }
            }
            return returnBytes;
        }
    }
}
