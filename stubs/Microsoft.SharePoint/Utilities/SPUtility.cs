// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// Utilities.
    /// </summary>
    public static partial class SPUtility
    {
        /// <summary>
        /// The folder of the hive (the host's data folder), or a folder under it; '\' in the sub path is taken as a separator.
        /// </summary>
        public static string GetGenericSetupPath(string strSubDir)
        {
            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                throw new InvalidOperationException("There is no farm in this process.");
            }
            if (string.IsNullOrEmpty(strSubDir))
            {
                return farm.SetupPath;
            }
            return Path.Combine(farm.SetupPath, strSubDir.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }
    }
}
