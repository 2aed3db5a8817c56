namespace BrineRia.Common.Logging
{
    using System;

    /// <summary>
    /// A named log with the four levels Debug, Info, Warn and Error.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Callers check these flags so they can skip building a message that would be dropped.
        /// </summary>
        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        bool IsErrorEnabled { get; }

        void Debug(object message);

        void Debug(object message, Exception t);

        void Info(object message);

        void Info(object message, Exception t);

        void Warn(object message);

        void Warn(object message, Exception t);

        void Error(object message);

        void Error(object message, Exception t);
    }

    /// <summary>
    /// A log that knows the category (name) it writes under.
    /// </summary>
    public interface ILogCategory
    {
        string GetCategory();
    }

    /// <summary>
    /// Formatting helpers on <see cref="ILog"/>.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Writes a formatted warning when warnings are enabled.
        /// </summary>
        public static void WarnFormat(this ILog log, string format, params object[] args)
        {
            // The check comes first, so nothing is formatted while warnings are off. A bad format
            // throws only when warnings are enabled.
            if (log.IsWarnEnabled)
            {
                log.Warn(string.Format(format, args));
            }
        }
    }
}
