/*
 * Collects log output in memory and mails it as one report. Each Info, Warn and Error call first
 * replaces maxLogLevel with its own level if that is smaller. Then, only when the trace switch
 * allows that level, it appends a formatted line to the buffer. Debug calls append lines but never
 * touch maxLogLevel. Send mails the buffer only when it is non-empty and maxLogLevel is not above
 * Threshold, then clears both the buffer and the level. Without To, the report goes to the server
 * admin.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Mail
{

    /// <summary>
    /// Ein spezielles Logfile, welches auch Nachrichten als E-Mail versendet...
    /// Die Log-Nachrichten werden im Speicher gepuffert, bis sie via Send()-Methode an den ServerAdmin verschickt werden
    /// </summary>
    public sealed class MailLog : ILog
    {
        private const string SwitchName = "BrineRia.Logging.SPMail";

        //Eigenschaften
        private LogLevel m_threshold = LogLevel.All;
        /// <summary>
        /// Arguments are time, name, level text, message and exception text. For example,
        /// Warn("disk low") at 14:05 yields "[14:05,WARN] disk low " because a null exception
        /// formats as empty and {1} is not used.
        /// </summary>
        private string m_logFormat = "[{0:HH:mm},{2}] {3} {4}";
        /// <summary>
        /// Decides per call whether a line is written; it has no effect on maxLogLevel.
        /// </summary>
        private TraceSwitch m_switch;

        /// <summary>
        /// Holds every written line until Send or Clear replaces it.
        /// </summary>
        private StringBuilder m_buffer;
        /// <summary>
        /// Starts at All and is only ever replaced by a smaller LogLevel value until Clear resets
        /// it.
        /// </summary>
        private LogLevel maxLogLevel = LogLevel.All;
        private string m_name;
        #region Konstrukoren
        public MailLog()
            : this(null, SwitchName)
        {
        }
        public MailLog(string logFormat)
            : this(logFormat, SwitchName)
        {
        }

        public MailLog(string logFormat, string switchName)
        {
            // The default "2" is TraceLevel.Warning, so unless configuration raises the switch,
            // Warn and Error lines are buffered but Info and Debug lines are dropped.
            FindSwitch(switchName, "2");
            m_buffer = new StringBuilder();
            // Stays empty here, so a report without Subject gets the short "LogReport: level"
            // form.
            m_name = String.Empty;

            if (logFormat != null)
            {
                m_logFormat = logFormat;
            }
        }
        #endregion

        /// <summary>
        /// Empfaengerliste
        /// </summary>
        public MessageAddressCollection To
        {
            get
            {
                // Created on first access. Send reads the field, so once this getter has run, even
                // with nothing added, the report goes to this collection instead of the server
                // admin.
                if (to == null)
                {
                    to = new MessageAddressCollection();
                }
                return to;
            }
        }
        private MessageAddressCollection to;

        /// <summary>
        /// Subject, Format-Parameter (in dieser Reiehnfole): DateTime, Name, LogLevel
        /// </summary>
        public String Subject { get { return subject; } set { subject = value; } }
        private string subject;

        /// <summary>
        /// Schwellwert um ein Log zu versenden... der Mailansand wird auch nur ausgelöst, wenn auch eine Log-Meldung gepufffert wurde
        /// </summary>
        public LogLevel Threshold
        {
            get
            {
                return m_threshold;
            }
            set
            {
                m_threshold = value;
            }
        }

        #region Switch-Aktionen
        private void FindSwitch(string switchName, string defValue)
        {
            if (defValue != null)
            {
                // A configuration entry for switchName overrides this default value.
                m_switch = new TraceSwitch(switchName, switchName, defValue);
            }
            else
            {
                m_switch = new TraceSwitch(switchName, switchName);
                // Only reached without a default: an unconfigured switch reads as Off, and the
                // shared brineria.log switch is used instead.
                if (m_switch.Level == TraceLevel.Off)
                {
                    m_switch = new TraceSwitch("brineria.log", "brineria.log");
                }
            }
        }
        #endregion


        #region ILog Members
        #region Debug
        /// <summary>
        /// liefert true, wenn LogLevel für Debug aktiviert ist...
        /// </summary>
        public bool IsDebugEnabled
        {
            get
            {
                return m_switch.TraceVerbose;
            }
        }

        /// <summary>
        /// schreibt Debug-Log
        /// </summary>
        /// <param name="message"></param>
        public void Debug(Object message)
        {
            // Debug leaves maxLogLevel untouched, so debug lines alone are mailed only when All is
            // not above Threshold, for instance when Threshold stays All.
            if (m_switch.TraceVerbose)
            {
                Log("DEBUG", message);
            }
        }

        /// <summary>
        /// schreibt Debug-Log inkl. Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="t"></param>
        public void Debug(Object message, System.Exception t)
        {
            if (m_switch.TraceVerbose)
            {
                Log("DEBUG", message, t);
            }
        }
        #endregion

        #region Info
        /// <summary>
        /// liefert true, wenn LogLevel für Info aktiviert ist...
        /// </summary>
        public bool IsInfoEnabled
        {
            get
            {
                return m_switch.TraceInfo;
            }
        }

        /// <summary>
        /// schreibt Info-Log
        /// </summary>
        /// <param name="message"></param>
        public void Info(Object message)
        {
            // The level is recorded even when the switch suppresses the line, so a later Send can
            // find a qualifying level but an empty buffer and mail nothing.
            if (maxLogLevel > LogLevel.Info)
            {
                maxLogLevel = LogLevel.Info;
            }
            if (m_switch.TraceInfo)
            {
                Log("INFO", message);
            }
        }

        /// <summary>
        /// schreibt Info-Log inkl. Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="t"></param>
        public void Info(Object message, System.Exception t)
        {
            if (maxLogLevel > LogLevel.Info)
            {
                maxLogLevel = LogLevel.Info;
            }
            if (m_switch.TraceInfo)
            {
                Log("INFO", message, t);
            }
        }
        #endregion

        #region Warn
        /// <summary>
        /// liefert true, wenn LogLevel für Warn aktiviert ist...
        /// </summary>
        public bool IsWarnEnabled
        {
            get
            {
                return m_switch.TraceWarning;
            }
        }

        /// <summary>
        /// schreibt Warn-Log
        /// </summary>
        /// <param name="message"></param>
        public void Warn(Object message)
        {
            if (maxLogLevel > LogLevel.Warn)
            {
                maxLogLevel = LogLevel.Warn;
            }
            if (m_switch.TraceWarning)
            {
                Log("WARN", message);
            }
        }

        /// <summary>
        /// schreibt Warn-Log inkl. Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="t"></param>
        public void Warn(Object message, System.Exception t)
        {
            if (maxLogLevel > LogLevel.Warn)
            {
                maxLogLevel = LogLevel.Warn;
            }
            if (m_switch.TraceWarning)
            {
                Log("WARN", message, t);
            }
        }
        #endregion

        #region Error
        /// <summary>
        /// liefert true, wenn LogLevel für Error aktiviert ist...
        /// </summary>
        public bool IsErrorEnabled
        {
            get
            {
                return m_switch.TraceError;
            }
        }

        /// <summary>
        /// schreibt Error-Log
        /// </summary>
        /// <param name="message"></param>
        public void Error(Object message)
        {
            // Same rule as Info and Warn: the stored level only ever decreases, here to Error.
            if (maxLogLevel > LogLevel.Error)
            {
                maxLogLevel = LogLevel.Error;
            }
            if (m_switch.TraceError)
            {
                Log("ERROR", message);
            }
        }

        /// <summary>
        /// schreibt Error-Log inkl. Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="t"></param>
        public void Error(Object message, System.Exception t)
        {
            if (maxLogLevel > LogLevel.Error)
            {
                maxLogLevel = LogLevel.Error;
            }

            if (m_switch.TraceError)
            {
                Log("ERROR", message, t);
            }
        }
        #endregion

        #endregion

        #region Logging helpers
        private void Log(string level, object msg)
        {
            Log(level, msg, null);
        }

        private void Log(string level, object msg, Exception e)
        {
            try
            {
                // AppendFormat throws on a malformed custom format; the catch drops that line so
                // logging never fails the caller.
                m_buffer.AppendFormat(m_logFormat, DateTime.Now, m_name, level, msg, e == null ? null : e.ToString());
                m_buffer.Append(Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        public void Send()
        {
            // Nothing buffered means no mail and no Clear.
            if (m_buffer.Length == 0)
            {
                return;
            }
            // Returns without Clear, so lines keep accumulating until a later Send finds a level
            // not above Threshold.
            if (maxLogLevel > Threshold)
            {
                return;
            }
            try
            {
                string sub = null;
                if (Subject != null)
                {
                    // A Subject with a placeholder beyond {2} throws FormatException, which the
                    // catch below absorbs before Clear discards the buffer.
                    sub = String.Format(Subject, DateTime.Now, m_name, maxLogLevel);
                }
                else if (!string.IsNullOrEmpty(m_name))
                {
                    sub = String.Format("LogReport: ({2}) {1}", DateTime.Now, m_name, maxLogLevel);
                }
                else
                {
                    sub = String.Format("LogReport: {2}", DateTime.Now, m_name, maxLogLevel);
                }

                TextMessage mailMessage = new TextMessage();

                // Empfänger
                if (to != null)
                {
                    mailMessage.To.Add(to);
                }
                else
                {
                    // Fallback recipient, used only while the To getter has never been called.
                    mailMessage.To.AddServerAdmin();
                }

                //inhalt & subject
                mailMessage.Subject = sub;
                mailMessage.Body = m_buffer.ToString();

                // Failures here are swallowed as well.
                MailService.Send(mailMessage);
            }
            catch (Exception)
            {
            }

            // Runs after success and after any caught failure, so each report is attempted once
            // and then discarded.
            Clear();
        }
        public void Clear()
        {
            // Resets to the start value so the next report's level reflects only calls made after
            // this point.
            maxLogLevel = LogLevel.All;
            m_buffer = new StringBuilder();
        }
    }
}
