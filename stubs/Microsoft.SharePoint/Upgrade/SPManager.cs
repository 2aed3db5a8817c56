// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Globalization;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Upgrade
{
    /// <summary>
    /// Upgrade state: an upgrade runs while a feature upgrade action runs (SPFeature), and it writes to its own log file.
    /// </summary>
    public sealed partial class SPManager
    {
        private static bool s_upgradeRunning;
        private static string s_logFile;

        private SPManager()
        {
        }

        /// <summary>
        /// True while an upgrade runs.
        /// </summary>
        public static bool PeekIsUpgradeRunning()
        {
            return s_upgradeRunning;
        }

        /// <summary>
        /// Starts an upgrade with a new Upgrade-yyyyMMdd-HHmmss-fff.log in the diagnostics log folder.
        /// </summary>
        internal static void BeginUpgrade()
        {
            s_logFile = Path.Combine(LogFolder, "Upgrade-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");
            s_upgradeRunning = true;
        }

        internal static void EndUpgrade()
        {
            s_upgradeRunning = false;
        }

        /// <summary>
        /// The log file of the running (or last) upgrade; a dated one when no upgrade has run yet.
        /// </summary>
        internal static string LogFile
        {
            get
            {
                if (s_logFile == null)
                {
                    s_logFile = Path.Combine(LogFolder, "Upgrade-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                }
                return s_logFile;
            }
        }

        private static string LogFolder
        {
            get
            {
                SPDiagnosticsService diagnostics = SPDiagnosticsService.Local;
                return diagnostics != null ? diagnostics.LogLocation : Path.GetTempPath();
            }
        }
    }
}
