/*
 * Implements ILog with every member doing nothing, for a caller that needs a log object but wants
 * no output.
 */
namespace BrineRia.Common.Logging
{
    using System;

    /// <summary>
    /// A log that writes nothing.
    /// </summary>
    public sealed class NullLog : ILog
    {
        /// <summary>
        /// Every Is*Enabled returns false, so callers that check them first, such as WarnFormat,
        /// skip formatting as well.
        /// </summary>
        public bool IsDebugEnabled { get { return false; } }

        public bool IsInfoEnabled { get { return false; } }

        public bool IsWarnEnabled { get { return false; } }

        public bool IsErrorEnabled { get { return false; } }

        public void Debug(object message) {}

        public void Debug(object message, Exception t) {}

        public void Info(object message) {}

        public void Info(object message, Exception t) {}

        public void Warn(object message) {}

        public void Warn(object message, Exception t) {}

        public void Error(object message) {}

        public void Error(object message, Exception t) {}
    }
}
