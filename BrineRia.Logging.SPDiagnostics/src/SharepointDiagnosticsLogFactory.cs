using System;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Log factory for SPDiagnostics 
	/// </summary>
	/// <remarks>
	/// Diagnostics ID Mapping:
	/// "BrineRia_BrineRia"
	/// </remarks>
	[ LogFactory( "spdiag" ) ]
	[ LogFactory( "sptrace" ) ]
	public sealed class SharepointTraceLogFactory : LogFactory
	{
		/// <summary>
		/// Configuration key that specified how log avaluates output in terms of minimal logging level to be logged. Values can be 0-4 where:
		/// 0 = Off
		/// 1 = Error
		/// 2 = Warning
		/// 3 = Info
		/// 4 = Verbose
		/// </summary>
		private const string LogLevelKey = "BrineRia.Logging.SPTrace.Level";

		/// <summary>
		/// Initializes a new instance of the <see cref="SharepointTraceLogFactory"/> class.
		/// </summary>
		public SharepointTraceLogFactory()
		{
			// Registration runs once per factory instance, before any log is handed out.
			try
			{
				// We need to register trace provide before using it, but we don't want to report exceptions to
				// log at this point as this log itself may not be initialized yet, we just ignore failures and 
				// report them to test trace stream in the local log factory
				TraceProvider.RegisterTraceProvider();
			}
			catch (System.Exception ex)
			{
				// Failures are reported through LogLog and are not rethrown, so creating the
				// factory never fails.
				LogLog("Registering trace provider failed", ex);
			}
		}

		protected override ILog GetLog(string name)
		{
			// Each call builds a new log with the configured level, 0 to 4. A missing key leaves
			// the log's own default.
			return new SharepointDiagnosticsLog(name, GetConfigurationValue( LogLevelKey ));
		}

		/// <summary>
		/// Shutdowns all logs by unregistering the trace provider.
		/// </summary>
		protected override void ShutdownLogs()
		{
			try
			{
				// Unregistering pairs with the registration in the constructor.
				TraceProvider.UnregisterTraceProvider();
			}
			catch (System.Exception ex)
			{
				// As with registration, failures are only reported, so shutdown goes on.
				LogLog("Unregistering trace provider failed", ex);
			}
		}
	}
}
