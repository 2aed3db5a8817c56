using System;
using Microsoft.SharePoint.Administration;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Writes trace entries into the SharePoint unified logging service (ULS).
	/// </summary>
	/// <remarks>
	/// Entries go through <see cref="SPDiagnosticsService"/>: the executable and product name become
	/// the area, the category name the category of the entry.
	/// </remarks>
	internal static class TraceProvider
	{
		/// <summary>
		/// Severity of a trace entry.
		/// </summary>
		public enum TraceSeverity
		{
			InformationEvent = 3,
			Exception = 4,
			High = 20,
			Verbose = 100,
		}

		/// <summary>
		/// Volatile so that registration on one thread is seen by writers on other threads.
		/// </summary>
		private static volatile bool s_registered;

		/// <summary>
		/// Registers the provider; entries are written only while it is registered.
		/// </summary>
		public static void RegisterTraceProvider()
		{
			// Fails once, at registration, when the local diagnostics service is missing, rather
			// than at every write.
			if ( SPDiagnosticsService.Local == null )
				throw new InvalidOperationException( "The diagnostics service is not available." );
			s_registered = true;
		}

		public static void UnregisterTraceProvider()
		{
			s_registered = false;
		}

		/// <summary>
		/// Writes one entry into the ULS log.
		/// </summary>
		public static void WriteTrace( uint tag, TraceSeverity level, Guid correlationGuid, string exeName, string productName, string categoryName, string message )
		{
			if ( !s_registered )
				return;

			Microsoft.SharePoint.Administration.TraceSeverity severity = ToSPSeverity( level );
			// The area and category are built anew for every entry; nothing is cached between
			// calls.
			SPDiagnosticsCategory category = new SPDiagnosticsCategory( categoryName, severity, EventSeverity.None );
			SPDiagnosticsArea area = new SPDiagnosticsArea( exeName + " " + productName, new SPDiagnosticsCategory[] { category } );
			SPDiagnosticsService.Local.WriteTrace( tag, area.Categories[categoryName], severity, message );
		}

		/// <summary>
		/// Exception maps to Unexpected. InformationEvent and any unlisted value fall to Medium.
		/// </summary>
		private static Microsoft.SharePoint.Administration.TraceSeverity ToSPSeverity( TraceSeverity level )
		{
			switch ( level )
			{
				case TraceSeverity.Exception:
					return Microsoft.SharePoint.Administration.TraceSeverity.Unexpected;
				case TraceSeverity.High:
					return Microsoft.SharePoint.Administration.TraceSeverity.High;
				case TraceSeverity.Verbose:
					return Microsoft.SharePoint.Administration.TraceSeverity.Verbose;
				default:
					return Microsoft.SharePoint.Administration.TraceSeverity.Medium;
			}
		}
	}
}
