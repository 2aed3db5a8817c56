/*
 * Sends each log call to chosen listeners in the global Trace.Listeners collection rather than
 * through Trace as a whole. At construction it scans the registered listeners and keeps those
 * whose name, cut at the first underscore, is a case-insensitive prefix of this log's name. For
 * each kept listener it reads a TraceSwitch named after that listener and files the name under
 * that level and every less verbose level. Each Debug, Info, Warn and Error call then formats the
 * message once per filed name and looks the listener up by name again to write it. The scan runs
 * only in the constructor, so listeners added to Trace later are not picked up.
 */
namespace BrineRia.Common.Logging
{
    using System;
    using System.Collections;
    using System.Diagnostics;

#region Imports

#endregion

    /// <summary>
    /// Log that will output inside all listeners registered more specific than the current key
    /// </summary>
    internal sealed class MultiplexTraceLog : ILog
    {
        private string m_name;

        private string m_logFormat = string.Empty;

        /// <summary>
        /// Keys are TraceLevel values from Error to Verbose and values are ArrayLists of listener
        /// names; a listener at Warning sits in both the Error and Warning lists.
        /// </summary>
        private Hashtable m_listenersNames;

        /// <summary>
        /// Splits a listener name into a matching part and a free suffix, so "App_file" is matched
        /// on "App".
        /// </summary>
        private const string m_separator = "_";

        private const int MAX_LISTENERS_COUNT = 10;

        public MultiplexTraceLog(string name, string logFormat)
        {
            this.m_name = name;
            this.m_logFormat = logFormat;
            InitListenersNames();
        }

#region Utility methods

        /// <summary>
        /// Puts one empty list under each level so the casts in AddListenerName always find a list;
        /// Off gets no entry.
        /// </summary>
        private void InitHashtable()
        {
            this.m_listenersNames = new Hashtable();
            this.m_listenersNames.Add(TraceLevel.Error, new ArrayList());
            this.m_listenersNames.Add(TraceLevel.Warning, new ArrayList());
            this.m_listenersNames.Add(TraceLevel.Info, new ArrayList());
            this.m_listenersNames.Add(TraceLevel.Verbose, new ArrayList());
        }

        private void InitListenersNames()
        {
            // Must come first, because AddListenerName writes into the lists that this creates.
            InitHashtable();

            string listenerName;
            TraceLevel lvl;

            // Example: for a log named "BrineRia.Data", listeners "BrineRia_file" and
            // "brineria.data" both match, while "Other" does not.
            foreach (TraceListener listener in System.Diagnostics.Trace.Listeners)
            {
                listenerName = listener.Name;
                if (Match(listenerName))
                {
                    lvl = GetListenerLevel(listenerName);

                    AddListenerName(lvl, listenerName);
                }
            }
        }

        /// <summary>
        /// Only the first underscore counts, and a name without one is compared whole; an empty
        /// prefix, such as a name that starts with an underscore, matches every log name.
        /// </summary>
        private bool Match(string listenerName)
        {
            if (listenerName.IndexOf(m_separator) != -1)
            {
                listenerName = listenerName.Substring(0, listenerName.IndexOf(m_separator));
            }
            return this.m_name.StartsWith(listenerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The switch uses the full listener name, suffix included; a switch with no configured
        /// value reports Off, so that listener is skipped.
        /// </summary>
        private TraceLevel GetListenerLevel(string listenerName)
        {
            TraceSwitch swLevel = new TraceSwitch(listenerName, listenerName);
            return swLevel.Level;
        }

        /// <summary>
        /// Cascades downward: Off adds nothing, and each other level adds the name to its own list
        /// and every less verbose one, so Info adds it to Error, Warning and Info.
        /// </summary>
        private void AddListenerName(TraceLevel level, string listenerName)
        {
            if (level.CompareTo(TraceLevel.Off) == 0)
            {
                return;
            }
            if (level.CompareTo(TraceLevel.Error) == 0)
            {
                ((ArrayList) this.m_listenersNames[TraceLevel.Error]).Add(listenerName);
                return;
            }
            if (level.CompareTo(TraceLevel.Warning) == 0)
            {
                ((ArrayList) this.m_listenersNames[TraceLevel.Error]).Add(listenerName);
                ((ArrayList) this.m_listenersNames[TraceLevel.Warning]).Add(listenerName);
                return;
            }
            if (level.CompareTo(TraceLevel.Info) == 0)
            {
                ((ArrayList) this.m_listenersNames[TraceLevel.Error]).Add(listenerName);
                ((ArrayList) this.m_listenersNames[TraceLevel.Warning]).Add(listenerName);
                ((ArrayList) this.m_listenersNames[TraceLevel.Info]).Add(listenerName);
                return;
            }
            if (level.CompareTo(TraceLevel.Verbose) == 0)
            {
                ((ArrayList) this.m_listenersNames[TraceLevel.Error]).Add(listenerName);
                ((ArrayList) this.m_listenersNames[TraceLevel.Warning]).Add(listenerName);
                ((ArrayList) this.m_listenersNames[TraceLevel.Info]).Add(listenerName);
                ((ArrayList) this.m_listenersNames[TraceLevel.Verbose]).Add(listenerName);
            }
        }

        /// <summary>
        /// Returns the stored list itself; callers only iterate it.
        /// </summary>
        private ArrayList GetListenerNamesForLevel(TraceLevel level)
        {
            return (ArrayList) this.m_listenersNames[level];
        }

        /// <summary>
        /// True when at least one matching listener is set to this level or a more verbose one.
        /// </summary>
        private bool HasListener(TraceLevel level)
        {
            ArrayList listeners = (ArrayList) this.m_listenersNames[level];
            return listeners != null && listeners.Count > 0;
        }

#endregion

#region ILog Members

        public bool IsDebugEnabled
        {
            get {return HasListener(TraceLevel.Verbose);}
        }

        /// <summary>
        /// Writes once per listener filed under Verbose; when there is none, nothing is written.
        /// </summary>
        public void Debug(object message)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Verbose))
            {
                Log(message, "DEBUG", listenerName);
            }
        }

        public void Debug(object message, Exception t)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Verbose))
            {
                Log(message, "DEBUG", listenerName, t);
            }
        }

        public bool IsInfoEnabled
        {
            get {return HasListener(TraceLevel.Info);}
        }

        public void Info(object message)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Info))
            {
                Log(message, "INFO", listenerName);
            }
        }

        public void Info(object message, Exception t)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Info))
            {
                Log(message, "INFO", listenerName, t);
            }
        }

        public bool IsWarnEnabled
        {
            get {return HasListener(TraceLevel.Warning);}
        }

        /// <summary>
        /// Passes "WARNING" as the level label, where SimpleTraceLog uses "WARN".
        /// </summary>
        public void Warn(object message)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Warning))
            {
                Log(message, "WARNING", listenerName);
            }
        }

        public void Warn(object message, Exception t)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Warning))
            {
                Log(message, "WARNING", listenerName, t);
            }
        }

        public bool IsErrorEnabled
        {
            get {return HasListener(TraceLevel.Error);}
        }

        public void Error(object message)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Error))
            {
                Log(message, "ERROR", listenerName);
            }
        }

        public void Error(object message, Exception t)
        {
            foreach (string listenerName in GetListenerNamesForLevel(TraceLevel.Error))
            {
                Log(message, "ERROR", listenerName, t);
            }
        }

#endregion

        /// <summary>
        /// A null exception makes both exception arguments empty strings.
        /// </summary>
        private void Log(object msg, string prefix, string listenerName)
        {
            Log(msg, prefix, listenerName, null);
        }

        private void Log(object msg, string prefix, string listenerName, Exception e)
        {
            // Format slots: {0} current time, {1} log name, {2} level label, {3} message, {4}
            // exception message, {5} stack trace; the factory default "[{0:u}]-{2}: {3}" leaves
            // out the name and the exception.
            string outPutMessage = string.Format(this.m_logFormat, DateTime.Now, this.m_name, prefix, msg, (e != null) ? e.Message : string.Empty, (e != null) ? e.StackTrace : string.Empty);
            // Looked up on every call, so if the listener was removed from Trace.Listeners after
            // construction, the message is dropped.
            TraceListener listener = System.Diagnostics.Trace.Listeners[listenerName];
            if (listener != null)
            {
                listener.WriteLine(outPutMessage);
                // Flushes after every line so output shows up at once, at the cost of one flush
                // per message per listener.
                listener.Flush();
            }
        }
    }
}
