// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The type of a list's file: File_x0020_Type and the computed DocIcon hold its extension, as queries on them read it.
    /// </summary>
    public partial class SPList
    {
        private bool m_viewPagesProvisioned;

        /// <summary>
        /// Each view keeps its page as a file, as SharePoint provisions it (uncustomized): in a library's Forms folder,
        /// else in the list's folder; the page goes with its view.
        /// </summary>
        internal void ProvisionViewPages()
        {
            m_viewPagesProvisioned = true;
            foreach (SPView view in m_views)
            {
                ProvisionViewPage(view);
            }
        }

        internal void ProvisionViewPage(SPView view)
        {
            if (m_viewPagesProvisioned)
            {
                ProvisionPage(view.Url, @"pages\viewpage.aspx");
            }
        }

        internal void DeleteViewPage(SPView view)
        {
            SPFile file = m_parentWeb.GetFile(view.ServerRelativeUrl);
            if (file.Exists)
            {
                file.Delete();
            }
        }

        internal static void SetFileType(Hashtable row)
        {
            string leaf = (string)row["FileLeafRef"];
            int dot = leaf.LastIndexOf('.');
            row["File_x0020_Type"] = row["DocIcon"] = dot < 0 ? null : leaf.Substring(dot + 1).ToLowerInvariant();
        }
    }

    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid File_x0020_Type = new Guid("39360f11-34cf-4356-9945-25c44e68dade");
    }
}
