using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Xml.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Utility methods for url management / translation.
    /// </summary>
    internal sealed class UrlUtility
    {
        private UrlUtility() { }

        /// <summary>
        /// ViewRegexPattern is a const, so using it before its declaration is resolved at compile
        /// time. A static readonly field there would still be null.
        /// </summary>
        private static System.Text.RegularExpressions.Regex viewRegex = new System.Text.RegularExpressions.Regex(ViewRegexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// The paths are relative to the web root: list pages (Lists/&lt;name&gt;/x.aspx), library
        /// forms (&lt;lib&gt;/Forms/x.aspx) and _layouts pages. Matching is anchored at the start
        /// and case-insensitive.
        /// </summary>
        private const string ViewRegexPattern = @"(^Lists/[^/]+/.+\.aspx)|(^[^/]+/Forms/.+\.aspx)|(^_layouts/.+\.aspx)";

        /// <summary>
        /// Determines whether [is system page] [the specified CTX].
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <returns>
        /// 	<c>true</c> if [is system page] [the specified CTX]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSystemPage(HttpContext ctx)
        {
            return IsSystemPage(ctx, SPControl.GetContextWeb(ctx));
        }

        /// <summary>
        /// Determines whether [is system page] [the specified CTX].
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <param name="web">The web.</param>
        /// <returns>
        /// 	<c>true</c> if [is system page] [the specified CTX]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSystemPage(HttpContext ctx, SPWeb web)
        {
            bool result = false;
            //by targeting listname or '/Forms/' in URL
            try
            {
                Uri url = ctx.Request.Url;
                string siteUrl = web.Url;
                // Appending default.aspx makes the base a document URL, so MakeRelative resolves
                // against the web folder itself. For a web at /sites/a, a request for
                // /sites/a/Lists/Tasks/AllItems.aspx yields "Lists/Tasks/AllItems.aspx".
                if (!siteUrl.EndsWith("/"))
                {
                    siteUrl += "/";
                }
                siteUrl += "default.aspx";
                string viewPath = new Uri(siteUrl).MakeRelative(url);
                result = viewRegex.IsMatch(viewPath);
            }
            catch (Exception)
            {
            }
            // Any failure, such as a missing request or web, leaves result false.
            return result;
        }

        /// <summary>
        /// Cleanes the name of the file from disallowed characters.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public static string GetCleanFileName(string fileName)
        {
            // Null or empty input returns null, not the input.
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            while (true)
            {
                // Each pass removes one illegal character and rescans from the start. A name made
                // only of illegal characters ends up as null.
                int i = SPUrlUtility.IndexOfIllegalCharInUrlLeafName(fileName);
                if (i == -1 || string.IsNullOrEmpty(fileName))
                {
                    return fileName;
                }
                fileName = fileName.Remove(i, 1);
                if (string.IsNullOrEmpty(fileName))
                {
                    return null;
                }
            }
        }

        #region Site based relative urls
        /// <summary>
        /// Returns the server ralative url. 
        /// </summary>
        /// <param name="site">Site to find sites under</param>
        /// <param name="prefixedUrl">Relative (~) or site- (~sitecollection) relative url to convert to server relative.</param>
        /// <returns>Server relative url if present, otherwise returns prefixedUrl unaltered.</returns>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_140, "Uses Rootweb")]
        public static string GetServerRelativeUrl(SPSite site, string prefixedUrl)
        {
            string result = prefixedUrl;

            if (string.IsNullOrEmpty(prefixedUrl))
            {
                return result;
            }

            // Prefixes are compared case-insensitively. Input with neither prefix, including
            // absolute URLs, is returned unchanged.
            if (prefixedUrl.StartsWith(SPUtility.WebRelativeUrlPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                // RootWeb belongs to the SPSite and is not disposed here.
                SPWeb currWeb = site.RootWeb;

                result = GetFullPath(currWeb, prefixedUrl.Substring(SPUtility.WebRelativeUrlPrefix.Length));
            }
            else if (prefixedUrl.StartsWith(SPUtility.SiteRelativeUrlPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                // site relative ("~sitecollection")
                result = GetFullPath(site, prefixedUrl.Substring(SPUtility.SiteRelativeUrlPrefix.Length));
            }
            // else url already full
            return result;
        }
        /// <summary>
        /// Returns the server ralative url. 
        /// </summary>
        /// <param name="web">Web to find sites under</param>
        /// <param name="prefixedUrl">Relative (~) or site- (~sitecollection) relative url to convert to server relative.</param>
        /// <returns>Server relative url if present, otherwise returns prefixedUrl unaltered.</returns>
        public static string GetServerRelativeUrl(SPWeb web, string prefixedUrl)
        {
            string result = prefixedUrl;

            if (string.IsNullOrEmpty(prefixedUrl))
            {
                return result;
            }

            if (prefixedUrl.StartsWith(SPUtility.WebRelativeUrlPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                // The web-relative prefix resolves against this web, not the site's root web as
                // the SPSite overload does.
                result = GetFullPath(web, prefixedUrl.Substring(SPUtility.WebRelativeUrlPrefix.Length));
            }
            else if (prefixedUrl.StartsWith(SPUtility.SiteRelativeUrlPrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                // site relative ("~sitecollection")
                SPSite site = web.Site;
                result = GetFullPath(site, prefixedUrl.Substring(SPUtility.SiteRelativeUrlPrefix.Length));
            }
            // else url already full

            return result;
        }
        /// <summary>
        /// Get the absolute path out of the site relative path.
        /// </summary>
        /// <param name="site"></param>
        /// <param name="relativeurl"></param>
        /// <returns></returns>
        private static string GetFullPath(SPSite site, string relativeurl)
        {
            return SPUrlUtility.CombineUrl(site.ServerRelativeUrl, relativeurl);
        }
        private static string GetFullPath(SPWeb web, string relativeurl)
        {
            return SPUrlUtility.CombineUrl(web.ServerRelativeUrl, relativeurl);
        }
        #endregion

        private static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(UrlUtility));

        internal static string BuildCacheSafeURL(string url)
        {
            return BuildCacheSafeURL(url, false);
        }
        /// <summary>
        /// Creates a browser cache safe relative URL based on the input URL.
        /// This only supports URLs starting with '~layouts', '~sitelayout' and '/_layouts/'.
        /// The parameter quiet supress errors in the log, used by FormatLinks to avoid spamming the log.
        /// </summary>
        internal static string BuildCacheSafeURL(string url, bool quiet)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            string prefixedUrl = null;

            const string layoutsUrl = "~layouts/";
            if (url.StartsWith(layoutsUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    prefixedUrl = SPUtility.MakeBrowserCacheSafeLayoutsUrl(url.Substring(layoutsUrl.Length), false);
                }
                catch (Exception ex)
                {
                    if (!quiet && s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format(CultureInfo.CurrentCulture, "ResolvePrefixedUrl failed to convert link \"{0}\" to safe url.", url), ex);
                    }
                }
            }
            else if (url.StartsWith("~sitelayouts/", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    prefixedUrl = SPUtility.MakeBrowserCacheSafeLayoutsUrl(url.Substring("~sitelayouts/".Length), false);
                    // Prefixing "~site" makes the cache-safe layouts path resolve under the
                    // current web instead of the server root.
                    prefixedUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl("~site" + prefixedUrl);
                }
                catch (Exception exc)
                {
                    if (!quiet && s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format(CultureInfo.CurrentCulture, "Failed to retrieve safe url {0}.", url), exc);
                    }
                }
            }
            else if (url.StartsWith("/_layouts/", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    prefixedUrl = SPUtility.MakeBrowserCacheSafeLayoutsUrl(url.Substring("/_layouts/".Length), false);
                }
                catch (Exception exe)
                {
                    // This branch alone returns the original URL on failure, so links stay usable
                    // even without the cache-safe form.
                    prefixedUrl = url;
                    if (!quiet && s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format(CultureInfo.CurrentCulture, "ResolvePrefixedUrl failed to convert link \"{0}\" to safe url.", url), exe);
                    }
                }
            }
            else
            {
                prefixedUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(url);
            }

            return prefixedUrl;
        }
    }
}
