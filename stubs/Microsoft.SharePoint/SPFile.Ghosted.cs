// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.IO;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A file ghosted from the hive: SharePoint's internal AddGhosted, which the project calls through reflection.
    /// </summary>
    public partial class SPFileCollection
    {
        /// <summary>
        /// Adds the file at the URL with the content of the setup file (a path under the hive's TEMPLATE folder,
        /// e.g. "FEATURES\Name\page.aspx"), kept as its ghost: the file is uncustomized until its content changes.
        /// </summary>
        internal SPFile AddGhosted(string setupPath, string url, bool overwrite)
        {
            byte[] content = File.ReadAllBytes(SPUtility.GetGenericSetupPath(Path.Combine("TEMPLATE", setupPath.Replace('\\', '/'))));
            SPFile file = Add(url, content, overwrite);
            file.SetProvisionedContent(content, true);
            file.Properties["vti_setuppath"] = setupPath;
            return file;
        }
    }
}
