using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class UrlStatusUtility
    {
        /// <summary>
        /// Whether <paramref name="url"/> names an existing file of the context's site collection.
        /// </summary>
        /// <param name="resolvedUrl">The URL made server relative: "~sitecollection" and "~site" replaced by the site's and the web's URL.</param>
        internal static bool GetStatus(SetupContext ctx, string url, out string resolvedUrl)
        {
            resolvedUrl = url;
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            SPWeb web = ctx.Web;
            if (url.StartsWith("~sitecollection", StringComparison.OrdinalIgnoreCase))
            {
                resolvedUrl = web.Site.ServerRelativeUrl.TrimEnd('/') + url.Substring("~sitecollection".Length);
            }
            else if (url.StartsWith("~site", StringComparison.OrdinalIgnoreCase))
            {
                resolvedUrl = web.ServerRelativeUrl.TrimEnd('/') + url.Substring("~site".Length);
            }
            try
            {
                return web.Site.RootWeb.GetFile(resolvedUrl).Exists;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
