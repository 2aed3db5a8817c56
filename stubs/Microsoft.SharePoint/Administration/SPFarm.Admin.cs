// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Security;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Farm rights: only a farm administrator may write the farm's configuration.
    /// </summary>
    public sealed partial class SPFarm
    {
        /// <summary>
        /// Throws SecurityException unless the current user is a farm administrator. SharePoint refuses so to save
        /// the farm, its services and web applications (Update) and to add managed paths. What was set on the object
        /// before a refused Update stays on it in memory, as on SharePoint's cached object, and is not saved.
        /// </summary>
        internal static void DemandAdministrator()
        {
            if (s_local != null && !s_local.CurrentUserIsAdministrator())
            {
                throw new SecurityException("Access denied.");
            }
        }
    }
}
