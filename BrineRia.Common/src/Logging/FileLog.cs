namespace BrineRia.Common.Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// A log of its own that writes into a text file, for a run whose log is kept apart.
    /// </summary>
    public sealed class FileLog : ILog, IDisposable
    {
        private readonly string m_name;

        private readonly TraceLevel m_level;

        private readonly string m_logFormat;

        private StreamWriter m_writer;

        /// <summary>
        /// "3" parses as TraceLevel.Info, so Info, Warn and Error are written and Debug is not.
        /// </summary>
        public FileLog(string path) : this(path, "FileLog", "3", null)
        {
        }

        /// <param name="path">The file; it is overwritten.</param>
        /// <param name="name">The log name written with each entry.</param>
        /// <param name="level">The level as a TraceLevel name or number (0 off to 4 verbose).</param>
        /// <param name="logFormat">The entry format, or null for the default.</param>
        public FileLog(string path, string name, string level, string logFormat)
        {
            this.m_name = name;
            // Takes a name in any case or a number. An unknown name throws here, but a number such
            // as 7 parses and enables every level.
            this.m_level = (TraceLevel) Enum.Parse(typeof(TraceLevel), level, true);
            this.m_logFormat = logFormat ?? "{0:u} [{2},{1}] {3} {4}";
            // false makes the writer overwrite the file. AutoFlush puts each entry in the file at
            // once, without waiting for Dispose.
            this.m_writer = new StreamWriter(path, false);
            this.m_writer.AutoFlush = true;
        }

        public bool IsDebugEnabled { get { return this.m_level >= TraceLevel.Verbose; } }

        public bool IsInfoEnabled { get { return this.m_level >= TraceLevel.Info; } }

        public bool IsWarnEnabled { get { return this.m_level >= TraceLevel.Warning; } }

        public bool IsErrorEnabled { get { return this.m_level >= TraceLevel.Error; } }

        public void Debug(object message) { Debug(message, null); }

        public void Debug(object message, Exception t) { if (IsDebugEnabled) Log("DEBUG", message, t); }

        public void Info(object message) { Info(message, null); }

        public void Info(object message, Exception t) { if (IsInfoEnabled) Log("INFO", message, t); }

        public void Warn(object message) { Warn(message, null); }

        public void Warn(object message, Exception t) { if (IsWarnEnabled) Log("WARN", message, t); }

        public void Error(object message) { Error(message, null); }

        public void Error(object message, Exception t) { if (IsErrorEnabled) Log("ERROR", message, t); }

        private void Log(string prefix, object msg, Exception e)
        {
            // The same lock as Dispose, so no write is made on a closed writer. Entries written
            // after Dispose are dropped.
            lock (this)
            {
                if (this.m_writer != null)
                {
                    // Arguments: {0} time, {1} name, {2} level word, {3} message, {4} exception
                    // text. A null {4} formats as empty.
                    this.m_writer.WriteLine(string.Format(this.m_logFormat, DateTime.Now, this.m_name, prefix, msg, e != null ? e.ToString() : null));
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (this.m_writer != null)
                {
                    this.m_writer.Close();
                    this.m_writer = null;
                }
            }
        }
    }
}
