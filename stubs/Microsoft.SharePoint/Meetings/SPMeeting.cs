// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
namespace Microsoft.SharePoint.Meetings
{
    /// <summary>
    /// Meeting workspaces.
    /// </summary>
    public sealed partial class SPMeeting
    {
        private SPMeeting()
        {
        }

        /// <summary>
        /// True for a web made from a meeting workspace template (MPS).
        /// </summary>
        public static bool IsMeetingWorkspaceWeb(SPWeb web)
        {
            return web.WebTemplate == "MPS";
        }
    }
}
