/*
 * Turns each message that its TraceSwitch lets through into one formatted line and hands it to the
 * owning FileLogFactory's shared writer. The level methods only check the switch, and all of them
 * end in one formatter that swallows any failure.
 */
using System;
using System.Diagnostics;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Implementation of ILog that logs into a text file
	/// </summary>
	internal sealed class TextFileLog : ILog
	{
		private const string SwitchName = "BrineRia.Logging.SPLog";

		private string m_name;
		private TraceSwitch m_switch;
		private FileLogFactory factory;
		/// <summary>
		/// Format arguments are {0} timestamp, {1} log name, {2} level prefix, {3} message and {4}
		/// exception text or null.
		/// </summary>
		private readonly string m_logFormat = string.Empty;
		
		public TextFileLog(FileLogFactory factory, string name, string defSwitch, string logFormat )
		{
			this.factory = factory;
			m_name = name;
			m_logFormat = logFormat;

			// A configured level becomes the switch default; otherwise the SPLog switch is read
			// and, if Off, replaced by one at 3 (Info), so Debug stays disabled while Info, Warn
			// and Error pass.
			if ( defSwitch != null )
			{
				m_switch = new TraceSwitch( SwitchName, SwitchName, defSwitch );
			}
			else
			{
				m_switch = new TraceSwitch( SwitchName, SwitchName );
				if ( m_switch.Level == TraceLevel.Off )
				{
					m_switch = new TraceSwitch( "brineria.log", "brineria.log", "3" );
				}
			}
		}
		
		public bool IsDebugEnabled
		{
			get { return m_switch.TraceVerbose; }
		}

		public void Debug(object message)
		{
			if ( m_switch.TraceVerbose )
				Log( "DEBUG", message );
		}

		public void Debug(object message, Exception t)
		{
			if ( m_switch.TraceVerbose )
				Log( "DEBUG", message, t );
		}

		public bool IsInfoEnabled
		{
			get { return m_switch.TraceInfo; }
		}
		
		public void Info(object message)
		{
			if ( m_switch.TraceInfo )
				Log( "INFO", message );
		}

		public void Info(object message, Exception t)
		{
			if ( m_switch.TraceInfo )
				Log( "INFO", message, t );
		}

		public bool IsWarnEnabled
		{
			get { return m_switch.TraceWarning; }
		}
		
		public void Warn(object message)
		{
			if ( m_switch.TraceWarning )
				Log( "WARN", message );
		}

		public void Warn(object message, Exception t)
		{
			if ( m_switch.TraceWarning )
				Log( "WARN", message, t );
		}

		public bool IsErrorEnabled
		{
			get { return m_switch.TraceError; }
		}

		public void Error(object message)
		{
			if ( m_switch.TraceError )
				Log( "ERROR", message );
		}

		public void Error(object message, Exception t)
		{
			if ( m_switch.TraceError )
				Log( "ERROR", message, t );
		}

		private void Log(string prefix, object msg)
		{
			Log( prefix, msg, null );
		}

		private void Log(string prefix, object msg, Exception e)
		{
			try
			{
				// A bad format string or a write to a closed writer fails here and is dropped, so
				// logging never throws to the caller.
				string output = string.Format( m_logFormat, DateTime.Now, m_name, prefix, msg, e != null ? e.ToString() : null );
				factory.Log( output );
			}
			catch ( Exception )
			{
			}
		}
	}
}
