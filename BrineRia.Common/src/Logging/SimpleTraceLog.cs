namespace BrineRia.Common.Logging
{
    using System;
    using System.Diagnostics;

#region Imports

#endregion

    /// <summary>
    /// Simple log that outputs into the Trace class.
    /// </summary>
    internal sealed class SimpleTraceLog : ILog, ILogCategory
    {
        private string m_name;

        private TraceSwitch m_switch;

        public SimpleTraceLog(string name, string logFormat) : this(name, null, logFormat)
        {}

        /// <summary>
        /// Every instance shares this one switch, so the level is global and not per category name.
        /// </summary>
        private const string SwitchName = "BrineRia.Logging.Simple";

        private string m_logFormat = string.Empty;

        public SimpleTraceLog(string name, string defValue, string logFormat)
        {
            this.m_name = name;

            // Only null selects the default. An empty string is kept and yields empty lines.
            this.m_logFormat = (logFormat != null) ? logFormat : "{0:u} [{2},{1}] {3} {4}";

            if (defValue != null)
            {
                // defValue applies only when the configuration has no entry for this switch name.
                this.m_switch = new TraceSwitch(SimpleTraceLog.SwitchName, SimpleTraceLog.SwitchName, defValue);
            }
            else
            {
                this.m_switch = new TraceSwitch(SimpleTraceLog.SwitchName, SimpleTraceLog.SwitchName);

                // 2005-02-01 Because of the bug in TraceSwitch
                // when the TraceLevel is not set it will also not check the parent TraceSwitch
                // Therefore create another level of nesting, and a new Trace switch
                // This will cause two TraceSwitches to be checked in sequence.
                // A more generic approach would be to have a TraceSwitch for each level
                // and pass in the parent TraceSwitch to the constructor, but this is beyond
                // requirements for now.
                if (m_switch.Level == TraceLevel.Off)
                {
                    // This also replaces a switch configured explicitly as Off, so "brineria.log"
                    // then decides the level.
                    m_switch = new TraceSwitch("brineria.log", "brineria.log");
                }
            }
        }

        #region ILog Members

        /// <summary>
        /// Is debug logging enabled?
        /// </summary>
        public bool IsDebugEnabled
        {
            // The levels nest (Error < Warning < Info < Verbose), so this is true only at Verbose.
            get {return this.m_switch.TraceVerbose;}
        }

        /// <summary>
        /// Debug logging.
        /// </summary>
        /// <param name="message">message to log</param>
        public void Debug(object message)
        {
            // The level check comes before Log so disabled messages are never formatted.
            if (this.m_switch.TraceVerbose)
            {
                this.Log("DEBUG", message);
            }
        }

        /// <summary>
        /// Debug logging with the exception
        /// </summary>
        /// <param name="message">message to log</param>
        /// <param name="t">exception to log</param>
        public void Debug(object message, Exception t)
        {
            if (this.m_switch.TraceVerbose)
            {
                this.Log("DEBUG", message, t);
            }
        }

        /// <summary>
        /// Is info logging enabled?
        /// </summary>
        public bool IsInfoEnabled
        {
            get {return this.m_switch.TraceInfo;}
        }

        /// <summary>
        /// Info logging
        /// </summary>
        /// <param name="message">message to log</param>
        public void Info(object message)
        {
            if (this.m_switch.TraceInfo)
            {
                this.Log("INFO", message);
            }
        }

        /// <summary>
        /// Info logging with the exception
        /// </summary>
        /// <param name="message">message to log</param>
        /// <param name="t">exception to log</param>
        public void Info(object message, Exception t)
        {
            if (this.m_switch.TraceInfo)
            {
                this.Log("INFO", message, t);
            }
        }

        /// <summary>
        /// Is warn logging enabled?
        /// </summary>
        public bool IsWarnEnabled
        {
            get {return this.m_switch.TraceWarning;}
        }

/// <summary>
/// Warning logging
/// </summary>
/// <param name="message">message to log</param>
public void Warn(object message)
{
    if (this.m_switch.TraceWarning)
    {
        this.Log("WARN", message);
    }
}

/// <summary>
/// Warn logging with the exception
/// </summary>
/// <param name="message">message to log</param>
/// <param name="t">exception to log</param>
        public void Warn(object message, Exception t)
        {
            if (this.m_switch.TraceWarning)
            {
                this.Log("WARN", message, t);
            }
        }

        /// <summary>
        /// Is error logging enabled?
        /// </summary>
        public bool IsErrorEnabled
        {
            get {return this.m_switch.TraceError;}
        }

        /// <summary>
        /// Error logging
        /// </summary>
        /// <param name="message">message to log</param>
        public void Error(object message)
        {
            if (this.m_switch.TraceError)
            {
                this.Log("ERROR", message);
            }
        }

        /// <summary>
        /// Error logging with the exception
        /// </summary>
        /// <param name="message">message to log</param>
        /// <param name="t">exception to log</param>
public void Error(object message, Exception t)
{
    if (this.m_switch.TraceError)
    {
this.Log("ERROR", message, t);
    }
}

#endregion

private void Log(string prefix, object msg)
        {
            Log(prefix, msg, null);
        }

        private void Log(string prefix, object msg, Exception e)
        {
            // Arguments map to placeholders as {0} current local time, {1} name, {2} level prefix,
            // {3} message, {4} exception text. With no exception, {4} is null and formats as
            // empty. A custom format must use indexes 0 to 4 only, or string.Format throws.
            string outpuMessage = string.Format(this.m_logFormat, DateTime.Now, this.m_name, prefix, msg, (e != null) ? e.ToString() : null);
            Trace.WriteLine(outpuMessage);
            // Flushing on each line pushes output to listeners at once, at a cost per call.
            Trace.Flush();
        }

        #region ILogCategory Members

        /// <summary>
        /// The category is the name given to the constructor.
        /// </summary>
        public string GetCategory()
        {
            return this.m_name;
        }

#endregion
    }
}
