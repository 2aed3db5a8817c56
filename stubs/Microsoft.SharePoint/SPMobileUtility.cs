// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// Mobile page detection: a request is a mobile page request when it says Mobile=1 in its query
    /// string or the browser says it is a mobile device.
    /// </summary>
    public static partial class SPMobileUtility
    {
        public static bool IsMobilePageRequest(HttpContext context, HttpBrowserCapabilities browser)
        {
            if (context != null && context.Request.QueryString["Mobile"] == "1")
            {
                return true;
            }
            return browser != null && browser.IsMobileDevice;
        }
    }
}
