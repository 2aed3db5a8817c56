// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The web parts of a page file (area UI); they are kept by the file's web under the file's URL.
    /// </summary>
    public partial class SPFile
    {
        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            return Web.GetLimitedWebPartManager(ServerRelativeUrl, scope);
        }
    }
}
