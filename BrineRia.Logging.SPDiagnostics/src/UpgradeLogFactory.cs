using Microsoft.SharePoint.Upgrade;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// A log factory that produces loggers that log into the sharepoint upgrade log while an upgrade is running
	/// </summary>
	[ LogFactory( "spupgrade" ) ]
	public sealed class UpgradeLogFactory : LogFactory
	{
		/// <summary>
		/// Configuration property for log format
		/// </summary>
		private const string FormatCfgKey = "BrineRia.Logging.SPUpgrade.Format";

		public UpgradeLogFactory()
		{
		}

		public UpgradeLogFactory( LoggingConfiguration logConfig )
			: base( logConfig )
		{
		}

		#region Instance api

		/// <summary>
		/// Gets an instance of trace log.
		/// </summary>
		/// <param name="name">The name of the log.</param>
		/// <returns></returns>
		protected override ILog GetLog(string name)
		{
			// This is checked once per GetLog call. A log created outside an upgrade is a NullLog
			// and keeps discarding messages even if an upgrade starts later.
			if ( SPManager.PeekIsUpgradeRunning() )
			{
				string format = GetLogFormat( FormatCfgKey );

				return new UpgradeLog( name, format );
			}
			else
			{
				return new NullLog();
			}
		}

		protected override void ShutdownLogs()
		{
		}
		#endregion
	}
}
