/*
 * Exception types for the setup engine, all derived from SetupException and marked serializable,
 * with the standard message, inner-exception and serialization constructors. XmlRuleLoader throws
 * SetupConfigurationException when a definition lacks its Setup root or its Actions section.
 */
using System;
using System.Runtime.Serialization;

namespace BrineRia.SharePointExtensions.Provisioning
{
    /// <summary>
    ///     Base exception
    /// </summary>
    ///
    [Serializable]
    public class SetupException : Exception
    {
        public SetupException(string msg) : base(msg) { }
        public SetupException(string msg, Exception throwable) : base(msg, throwable) { }
        public SetupException() { }
        protected SetupException(SerializationInfo info, StreamingContext ctx) : base(info, ctx) { }
    }

    [Serializable]
    public class ObjectDeletedScanException : SetupException
    {
        /// <summary>
        /// Only the single-string constructor sets this; every other constructor leaves it null.
        /// </summary>
        private readonly string objectIdentifier;

        public ObjectDeletedScanException() { }
        /// <summary>
        /// The identifier is used both for the message, for example "Object 42 deleted", and for
        /// the Identifier property.
        /// </summary>
        public ObjectDeletedScanException(string objectIdentifier)
            : base(String.Format("Object {0} deleted", objectIdentifier))
        {
            this.objectIdentifier = objectIdentifier;
        }
        public ObjectDeletedScanException(string msg, Exception throwable) : base(msg, throwable) { }
        protected ObjectDeletedScanException(SerializationInfo info, StreamingContext ctx) : base(info, ctx) { }

        /// <summary>
        /// This is visible only inside the assembly; callers outside it see the message text alone.
        /// </summary>
        internal string Identifier
        {
            get { return this.objectIdentifier; }
        }
    }

    [Serializable]
    public class SetupConfigurationException : SetupException
    {
        //
        // c'tors
        //
        public SetupConfigurationException() { }
        public SetupConfigurationException(String msg) : base(msg) { }
        public SetupConfigurationException(String msg, Exception ex) : base(msg, ex) { }
        protected SetupConfigurationException(SerializationInfo info, StreamingContext ctx) : base(info, ctx) { }
    }

    [Serializable]
    public class SetupNotSupportedException : SetupException
    {
        //
        // c'tors
        //
        public SetupNotSupportedException() { }
        public SetupNotSupportedException(String msg) : base(msg) { }
        public SetupNotSupportedException(String msg, Exception ex) : base(msg, ex) { }
        protected SetupNotSupportedException(SerializationInfo info, StreamingContext ctx) : base(info, ctx) { }
    }
}
