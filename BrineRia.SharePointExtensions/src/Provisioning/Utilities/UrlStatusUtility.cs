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
        /// <param name="resolvedUrl">The URL made server relative: "~sitecollection/" and "~site/" replaced by the site's and the web's URL.</param>
        internal static bool GetStatus(SetupContext ctx, string url, out string resolvedUrl)
        {
            // resolvedUrl is set before the checks, so it is assigned even when false is returned.
            resolvedUrl = UrlUtility.GetServerRelativeUrl(ctx.Web, url);
            // Empty or null input is never looked up. An ArgumentException from GetFile also gives
            // false.
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            try
            {
                return ctx.Web.Site.RootWeb.GetFile(resolvedUrl).Exists;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
