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
