using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// Encrypts text with AES; the 256 bit key is derived from a key string (PBKDF2).
    /// </summary>
    /// <remarks>
    /// The result is base64 of a random 16 byte IV followed by the cipher text of the UTF-8 bytes.
    /// </remarks>
    public sealed class SymmetricEncryptionHelper
    {
        private const int KeyIterations = 1000;

        /// <summary>
        /// A fixed salt makes the same key string always derive the same AES key, which DecryptData
        /// depends on.
        /// </summary>
        private static readonly byte[] s_salt = Encoding.ASCII.GetBytes("BrineRia.Common.Security");

        /// <summary>
        /// The built-in key of the "crypt" method.
        /// </summary>
        public static string CryptKey
        {
            get { return "B7r1n3R1a-C0mm0n-Crypt-K3y"; }
        }

        /// <summary>
        /// Encrypts <paramref name="text"/> with <paramref name="key"/>.
        /// </summary>
        public string EncryptData(string key, string text)
        {
            using (Aes aes = CreateAes(key))
            {
                // A new IV for every call, so the same text encrypts differently each time. It is
                // written first so that DecryptData can read it back.
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the CryptoStream writes the last padded block, so output is read
                    // only after the using ends.
                    using (CryptoStream stream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(text);
                        stream.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypts <paramref name="text"/> made by <see cref="EncryptData"/> with the same <paramref name="key"/>.
        /// </summary>
        public string DecryptData(string key, string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                // AES blocks are 128 bits, so the first 16 bytes are the IV. E.g. 5 bytes of text
                // give 16 + 16 = 32 bytes, or 44 base64 characters.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Data shorter than the IV already fails in Array.Copy. A wrong key usually
                    // fails here with a CryptographicException on the padding.
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(key, s_salt, KeyIterations))
            {
                // 32 bytes select AES-256.
                aes.Key = derive.GetBytes(32);
            }
            return aes;
        }
    }
}
