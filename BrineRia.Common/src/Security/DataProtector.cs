using System;
using System.Security.Cryptography;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// Protects data with the machine's or the current user's key (DPAPI, <see cref="ProtectedData"/>).
    /// </summary>
    public sealed class DataProtector
    {
        /// <summary>
        /// Whose key protects the data.
        /// </summary>
        public enum Store
        {
            /// <summary>
            /// The machine key: any user of the machine can decrypt.
            /// </summary>
            MachineStore,

            /// <summary>
            /// The current user's key.
            /// </summary>
            UserStore
        }

        private readonly DataProtectionScope m_scope;

        /// <summary>
        /// Creates a protector for <paramref name="store"/>.
        /// </summary>
        public DataProtector(Store store)
        {
            // Every value other than MachineStore, an undefined one included, maps to the current
            // user.
            m_scope = store == Store.MachineStore ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        }

        /// <summary>
        /// Encrypts <paramref name="plainText"/>; <paramref name="entropy"/> (may be null) must be given again to decrypt.
        /// </summary>
        public byte[] Encrypt(byte[] plainText, byte[] entropy)
        {
            // CurrentUser data is bound to that user's key. LocalMachine data can be decrypted by
            // any process on the same machine.
            return ProtectedData.Protect(plainText, entropy, m_scope);
        }

        /// <summary>
        /// Decrypts <paramref name="cipherText"/> made by <see cref="Encrypt"/> with the same <paramref name="entropy"/>.
        /// </summary>
        public byte[] Decrypt(byte[] cipherText, byte[] entropy)
        {
            // Throws CryptographicException when the scope, the entropy or the machine differ from
            // those used to encrypt.
            return ProtectedData.Unprotect(cipherText, entropy, m_scope);
        }
    }
}
