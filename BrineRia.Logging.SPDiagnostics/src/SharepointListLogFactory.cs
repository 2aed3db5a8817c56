namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Implementation of <c>LogFactory</c> that creates SpList log
	/// </summary>
	[LogFactory( "splist" )]
	public sealed class SharepointListLogFactory : LogFactory
	{
		/// <summary>
		/// Configuration property for site
		/// </summary>
		private const string SiteCfgKey = "BrineRia.Logging.SPList.SiteUrl";
		/// <summary>
		/// Configuration property for list name
		/// </summary>
		private const string ListNameCfgKey = "BrineRia.Logging.SPList.List";
		/// <summary>
		/// Configuration property indicating whether we want to override 
		/// </summary>
		private const string AlwaysLogCfgKey = "BrineRia.Logging.SPList.AlwaysLog";
		/// <summary>
		/// Configuration property indicating whether we want create a list if it does not exists
		/// </summary>
		private const string CreateListCfgKey = "BrineRia.Logging.SPList.CreateList";
		/// <summary>
		/// Configuration property for log format
		/// </summary>
		private const string FormatCfgKey = "BrineRia.Logging.SPList.Format";
		/// <summary>
		/// Configuration property for number of rows limit
		/// </summary>
		private const string RowLimitCfgKey = "BrineRia.Logging.SPList.RowLimit";

		public SharepointListLogFactory()
		{
		}

		public SharepointListLogFactory( LoggingConfiguration logConfig )
			: base( logConfig )
		{
		}

		#region Instance api

		/// <summary>
		/// Gets an instance of trace log.
		/// </summary>
		/// <param name="name">The name of the log.</param>
		/// <returns></returns>
		protected override ILog GetLog( string name )
		{
			// The format comes from the SPList format key. Entries written through this log use
			// that format.
			string format = GetLogFormat( FormatCfgKey );

			// Null is passed as the fallback for the site key.
			string webUrl = GetConfigurationValue( SiteCfgKey, null );
			string listName = GetConfigurationValue( ListNameCfgKey );

			SharepointListLog log = new SharepointListLog( name, format );
			log.SiteUrl = webUrl;
			// With no list name configured, entries go to a list named "bbLogs".
			log.ListName = listName ?? "bbLogs";
			// An unset or empty value keeps the log's own default. bool.Parse accepts only "true"
			// or "false", in any letter case, and throws on anything else, which fails GetLog.
			string alwaysLog = GetConfigurationValue( AlwaysLogCfgKey );
			if ( !string.IsNullOrEmpty( alwaysLog ) )
			{
				log.AlwaysLog = bool.Parse( alwaysLog );
			}
			string createList = GetConfigurationValue( CreateListCfgKey );
			if ( !string.IsNullOrEmpty( createList ) )
			{
				log.CreateList = bool.Parse( createList );
			}
			string rowLimit = GetConfigurationValue( RowLimitCfgKey );
			if ( !string.IsNullOrEmpty( rowLimit ) )
			{
				// int.Parse throws on non-numeric text. Zero and negative values pass through
				// unchecked.
				log.RowLimit = int.Parse( rowLimit );
			}
			return log;
		}

		/// <summary>
		/// Nothing is released here; this factory keeps no state beyond its constant keys.
		/// </summary>
		protected override void ShutdownLogs()
		{
		}
		#endregion
	}
}
