using System;
using Microsoft.SharePoint.Administration;

namespace BrineRia.Common.Logging.SPDiagnostics
{
	/// <summary>
	/// Where SharePoint keeps its diagnostics logs.
	/// </summary>
	internal static class DiagnosticsUtility
	{
		/// <summary>
		/// The folder of the ULS log files, with environment variables expanded.
		/// </summary>
		public static string LogLocation
		{
			// The configured location may contain environment variables, which are expanded here.
			get { return Environment.ExpandEnvironmentVariables( SPDiagnosticsService.Local.LogLocation ); }
		}
	}
}
