using System;
using System.Diagnostics;
using Microsoft.SharePoint.Upgrade;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	using LogLevel = Microsoft.SharePoint.Upgrade.LogLevel;

	/// <summary>
	/// Logs the stuff into the SharePoint Upgrade logs.
	/// </summary>
	internal sealed class UpgradeLog : ILog
	{
		private const string SwitchName = "BrineRia.Logging.SPUpgrade";
		private readonly TraceSwitch m_switch;
		private readonly string m_name;
		private readonly SPLog m_log;
		private readonly string m_logFormat = string.Empty;

		public UpgradeLog(string name, string logFormat)
		{
			m_name = name;
			m_logFormat = logFormat;

			// If this switch is Off or not configured, "brineria.log" is used with default "2"
			// (Warning). Without any configuration, warnings and errors are still logged.
			m_switch = new TraceSwitch(SwitchName, SwitchName);
			if ( m_switch.Level == TraceLevel.Off )
			{
				m_switch = new TraceSwitch( "brineria.log", "brineria.log", "2" );
			}
			// One SPLog instance per logger name, fetched once when this log is constructed.
			m_log = SPLog.GetInstance(name);
		}

		/// <summary>
		/// Gets whether this log is enabled for the debug level.
		/// </summary>
		public bool IsDebugEnabled
		{
			get { return false; }
		}


		/// <summary>
		/// Logs the given message with the Debug level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Debug(object message)
		{
			// Debug entries are written at the upgrade log's Verbose level.
			if ( !m_switch.TraceVerbose ) return;
			Log(LogLevel.Verbose, message);
		}

		/// <summary>
		/// Logs the given message with the Debug level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Debug(object message, Exception t)
		{
			if ( !m_switch.TraceVerbose ) return;
			Log(LogLevel.Verbose, message, t);
		}

		/// <summary>
		/// Gets whether this log is enabled for the info level.
		/// </summary>
		public bool IsInfoEnabled
		{
			get { return m_switch.TraceInfo; }
		}

		/// <summary>
		/// Logs the given message with the Info level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Info(object message)
		{
			if ( !m_switch.TraceInfo ) return;
			Log(LogLevel.Information, message);
		}

		/// <summary>
		/// Logs the given message with the Info level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Info(object message, Exception t)
		{
			if ( !m_switch.TraceInfo ) return;
			Log(LogLevel.Information, message, t);
		}

		/// <summary>
		/// Gets whether this log is enabled for the warn level.
		/// </summary>
		public bool IsWarnEnabled
		{
			get { return m_switch.TraceWarning; }
		}

		/// <summary>
		/// Logs the given message with the Warning level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Warn(object message)
		{
			if ( !m_switch.TraceWarning ) return;
			Log(LogLevel.Warning, message);
		}

		/// <summary>
		/// Logs the given message with the Warning level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Warn(object message, Exception t)
		{
			if ( !m_switch.TraceWarning ) return;
			Log(LogLevel.Warning, message, t);
		}

		/// <summary>
		/// Gets whether this log is enabled for the error level.
		/// </summary>
		public bool IsErrorEnabled
		{
			get { return m_switch.TraceError; }
		}

		/// <summary>
		/// Logs the given message with the Error level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Error(object message)
		{
			if ( !m_switch.TraceError ) return;
			Log(LogLevel.Error, message);
		}

		/// <summary>
		/// Logs the given message with the Error level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Error(object message, Exception t)
		{
			if ( !m_switch.TraceError ) return;
			Log(LogLevel.Error, message, t);
		}

		#region Helper methods

		/// <summary>
		/// Logs the specified MSG.
		/// </summary>
		/// <param name="level">The level.</param>
		/// <param name="msg">The MSG.</param>
		private void Log(LogLevel level, object msg)
		{
			Log(level, msg, null);
		}

		/// <summary>
		/// Logs the specified level.
		/// </summary>
		/// <param name="level">The level.</param>
		/// <param name="msg">The MSG.</param>
		/// <param name="e">The exception. </param>
		private void Log(LogLevel level, object msg, Exception e)
		{
			try
			{
				// Placeholder {2} is always null here, because the level goes to WriteLog as a
				// LogLevel instead. {4} gets the exception text, and the exception itself is also
				// passed on.
				string output = string.Format( m_logFormat,
					DateTime.Now, 
					m_name, 
					null, 
					msg,
					e == null ? null : e.ToString() );

				// Every failure here, including a format string that doesn't fit the arguments, is
				// swallowed, so logging never throws to the caller.
				if ( e != null )
				{
					m_log.WriteLog(output, e, level);
				}
				else
				{
					m_log.WriteLog(output, level);
				}
			}
			catch ( Exception )
			{
			}
		}

		#endregion
	}
}
