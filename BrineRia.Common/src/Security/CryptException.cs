using System;
using System.Runtime.Serialization;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// An encryption or decryption that cannot be done.
    /// </summary>
    [Serializable]
    public class CryptException : Exception
    {
        /// <summary>
        /// Creates the exception with <paramref name="message"/>.
        /// </summary>
        public CryptException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        protected CryptException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
