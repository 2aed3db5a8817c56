using System;
using System.Text;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// Encrypts and decrypts configuration values written as "method:data".
    /// </summary>
    /// <remarks>
    /// Methods: "crypt" (<see cref="SymmetricEncryptionHelper"/> with <see cref="SymmetricEncryptionHelper.CryptKey"/>
    /// or a given key), "dpmachine" (alias "dataprotect") and "dpuser" (<see cref="DataProtector"/> with the machine's or
    /// the user's key). The data is base64; text is UTF-8.
    /// </remarks>
    public static class SecureConfigurationUtility
    {
        private const string Crypt = "crypt";
        private const string DataProtect = "dataprotect";
        private const string DpMachine = "dpmachine";
        private const string DpUser = "dpuser";

        /// <summary>
        /// Encrypts <paramref name="text"/> with <paramref name="method"/> and returns "method:data";
        /// <paramref name="text"/> itself for an empty method.
        /// </summary>
        public static string Encrypt(string text, string method)
        {
            // Without a method the text is returned unprefixed, and Decrypt then also returns it
            // unchanged.
            if (string.IsNullOrEmpty(method))
            {
                return text;
            }
            string data;
            // Method names are case-sensitive here and in IsMethod.
            switch (method)
            {
                case Crypt:
                    // Always the built-in key, so a "crypt" value made here decrypts only when
                    // Decrypt gets a null key.
                    data = new SymmetricEncryptionHelper().EncryptData(SymmetricEncryptionHelper.CryptKey, text);
                    break;
                case DataProtect:
                case DpMachine:
                    // No entropy is used, so these values decrypt only when Decrypt gets a null
                    // key.
                    data = Convert.ToBase64String(new DataProtector(DataProtector.Store.MachineStore).Encrypt(Encoding.UTF8.GetBytes(text), null));
                    break;
                case DpUser:
                    data = Convert.ToBase64String(new DataProtector(DataProtector.Store.UserStore).Encrypt(Encoding.UTF8.GetBytes(text), null));
                    break;
                default:
                    throw new CryptException(string.Format("Unknown encryption method '{0}'.", method));
            }
            return method + ":" + data;
        }

        /// <summary>
        /// Decrypts a "method:data" value; a value without a known method prefix is returned as is.
        /// </summary>
        public static string Decrypt(string text)
        {
            return Decrypt(text, null, null);
        }

        /// <summary>
        /// Decrypts <paramref name="text"/> with the method of its prefix, else with <paramref name="method"/>;
        /// <paramref name="key"/> (may be null) is the "crypt" key or the data protection entropy.
        /// A value without a known method is returned as is.
        /// </summary>
        public static string Decrypt(string text, string key, string method)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            string data = text;
            int pos = text.IndexOf(':');
            if (pos > 0 && IsMethod(text.Substring(0, pos)))
            {
                method = text.Substring(0, pos);
                data = text.Substring(pos + 1);
            }
            // The key is the entropy for the data protection methods and the AES key string for
            // "crypt".
            byte[] entropy = key == null ? null : Encoding.UTF8.GetBytes(key);
            switch (method)
            {
                case Crypt:
                    return new SymmetricEncryptionHelper().DecryptData(key ?? SymmetricEncryptionHelper.CryptKey, data);
                case DataProtect:
                case DpMachine:
                    // Data that is not valid base64 throws FormatException here.
                    return Encoding.UTF8.GetString(new DataProtector(DataProtector.Store.MachineStore).Decrypt(Convert.FromBase64String(data), entropy));
                case DpUser:
                    return Encoding.UTF8.GetString(new DataProtector(DataProtector.Store.UserStore).Decrypt(Convert.FromBase64String(data), entropy));
                default:
                    // Returns the whole original text, not just the part after the colon.
                    return text;
            }
        }

        private static bool IsMethod(string method)
        {
            return method == Crypt || method == DataProtect || method == DpMachine || method == DpUser;
        }
    }
}
