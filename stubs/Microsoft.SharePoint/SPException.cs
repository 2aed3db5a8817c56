// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Runtime.Serialization;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The exception SharePoint throws for its own errors.
    /// </summary>
    [Serializable]
    public partial class SPException : Exception
    {
        public SPException()
        {
        }

        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public SPException(string message, int errorCode) : base(message)
        {
            HResult = errorCode;
        }

        protected SPException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public int ErrorCode
        {
            get { return HResult; }
        }

        public string NativeErrorMessage
        {
            get { return Message; }
        }
    }
}
