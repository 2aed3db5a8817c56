using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using System.Web;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Log that logs messages into Sharepoint Logging Services
	/// </summary>
	internal sealed class SharepointDiagnosticsLog : ILog
	{
		private const string SwitchName = "BrineRia.Logging.SPDiagnostics";
		private const string DefaultLoglevel = "3";
		private const string DefaultLogFormat = "[{0:u}]-{2}: {3}";

		/// <summary>
		/// One switch per log instance.
		/// </summary>
		private TraceSwitch m_switch;
		private string m_name;

		public SharepointDiagnosticsLog(string name) : this(name, DefaultLoglevel)
		{
		}

		public SharepointDiagnosticsLog(string name, string logLevel)
		{
			m_name = name;
			// The configured switch takes precedence. The fallback is used only when it is Off or
			// not configured.
			m_switch = new TraceSwitch(SwitchName, SwitchName);
			if ( m_switch.Level == TraceLevel.Off )
			{
				// The fallback takes the factory's level, or "3" (Info) when none is given.
				m_switch = new TraceSwitch("brineria.log", "brineria.log", logLevel ?? DefaultLoglevel );
			}
		}

		/// <summary>
		/// The current web's server relative url is used when there is a SharePoint context, so
		/// entries show which site wrote them.
		/// </summary>
		private string ProductName
		{
			get
			{
				if ( HttpContext.Current != null )
				{
					// Any failure reading the context falls back to "BrineRia", so logging never
					// throws here.
					try
					{
						SPContext context = SPContext.Current;
						if ( context != null )
						{
							return context.Web.ServerRelativeUrl;
						}
					}
					catch ( Exception )
					{
						
					}
				}
				// Also used outside a request, such as in timer jobs and feature receivers.
				return "BrineRia";
			}
		}
		/// <summary>
		/// Gets whether this log is enabled for the debug level.
		/// </summary>
		public bool IsDebugEnabled
		{
			get { return m_switch.TraceVerbose; }
		}
		
		/// <summary>
		/// Logs the given message with the Debug level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		public void Debug(object message)
		{
			// The level check comes first, so ProductName and ToString are not evaluated for
			// disabled levels.
			if ( !m_switch.TraceVerbose )
				return;

			// A null message writes nothing.
			if (message == null)
				return;

			// Debug maps to Verbose severity, with an empty correlation guid.
			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.Verbose,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() );
		}

		/// <summary>
		/// Logs the given message with the Debug level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Debug(object message, Exception t)
		{
			if ( !m_switch.TraceVerbose )
				return;

			// A null message drops the exception as well.
			if (message == null)
				return;

			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.Verbose,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() + ( t != null ? Environment.NewLine + t.ToString() : string.Empty ) );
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
			if ( !m_switch.TraceInfo )
				return;

			if (message == null)
				return;

			// Info maps to the InformationEvent severity.
			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.InformationEvent,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() );
		}

		/// <summary>
		/// Logs the given message with the Info level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Info(object message, Exception t)
		{
			if ( !m_switch.TraceInfo )
				return;

			if (message == null)
				return;

			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.InformationEvent,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() + ( t != null ? Environment.NewLine + t.ToString() : string.Empty ) );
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
			if ( !m_switch.TraceWarning )
				return;

			if (message == null)
				return;

			// Warn maps to High severity.
			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.High,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() );
		}

		/// <summary>
		/// Logs the given message with the Warning level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Warn(object message, Exception t)
		{
			if ( !m_switch.TraceWarning )
				return;

			if (message == null)
				return;

			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.High,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() + ( t != null ? Environment.NewLine + t.ToString() : string.Empty ) );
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
			if ( !m_switch.TraceError )
				return;

			if (message == null)
				return;

			// Error maps to the Exception severity.
			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.Exception,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() );
		}

		/// <summary>
		/// Logs the given message with the Error level.
		/// </summary>
		/// <param name="message">The message to log.</param>
		/// <param name="t">The exception to log, including its stack trace.</param>
		public void Error(object message, Exception t)
		{
			if ( !m_switch.TraceError )
				return;

			if (message == null)
				return;

			TraceProvider.WriteTrace(0,
				TraceProvider.TraceSeverity.Exception,
				Guid.Empty,
				"BrineRia", ProductName, m_name,
				message.ToString() + ( t != null ? Environment.NewLine + t.ToString() : string.Empty ) );
		}
	}
}
