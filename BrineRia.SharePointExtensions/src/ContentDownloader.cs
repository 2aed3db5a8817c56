/*
 * Resolves a URL string to a file's bytes, reading from the SharePoint content database, from the
 * SharePoint setup folders on disk, or over HTTP. The static GetContent overloads wrap a context
 * in a ContentDownloader and call DownloadContent, which sorts the URL into full, server-relative,
 * "_layouts/"-relative or web-relative form and routes it to GetFileFromWeb,
 * GetFileFromLayoutsPath, GetFileFromWebUrl or GetFileFromExtern. If a full or server-relative URL
 * yields null from SharePoint, it gets a second try over HTTP. The SharePoint readers turn
 * SPSecurity.CatchAccessDeniedException off while they run and restore the previous value in
 * finally. A file that is not found gives null; the SharePoint and disk readers log unexpected
 * errors and rethrow them, while GetFileFromExtern logs any error and returns null.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web.Services.Protocols;


namespace BrineRia.SharePointExtensions
{
    public sealed class ContentDownloader: IDisposable
    {
        /// <summary>
        /// Each log call checks the level first, so string.Format only runs when that level is
        /// enabled.
        /// </summary>
        private static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(ContentDownloader));

        /// <summary>
        /// Null only when the private constructor is used, as in GetExternalContent;
        /// GetFileFromExtern then always attaches default credentials.
        /// </summary>
        private SharePointContext spctx;

        public static byte[] GetContent(SPWeb web, string url)
        {
            return GetContent(SharePointContext.CreateContext(web), url);
        }

        public static byte[] GetContent(SPContext spctx, string url)
        {
            return GetContent(SharePointContext.CreateContext(spctx), url);
        }

        /// <summary>
        /// Dispose has an empty body, so the using block releases nothing held by spctx; the caller
        /// keeps ownership of the context.
        /// </summary>
        public static byte[] GetContent(SharePointContext spctx, string url)
        {
            using (ContentDownloader cd = new ContentDownloader(spctx))
            {
                return cd.DownloadContent(url);
            }
        }

        /// <summary>
        /// Builds a downloader with no context, so GetFileFromExtern takes its null-context path.
        /// </summary>
        internal static byte[] GetExternalContent(string url)
        {
            using (ContentDownloader cd = new ContentDownloader())
            {
                return cd.GetFileFromExtern(url);
            }
        }

        private ContentDownloader() 
        {
        }

        public ContentDownloader(SharePointContext spctx)
        {
            this.spctx = spctx;
        }

        /// <summary>
        /// Returns null when no source produced content.
        /// </summary>
        public byte[] DownloadContent(string url)
        {         
            byte[] content = null;

            SPWeb currentWeb = spctx.Web;

            // fetch the file, depending on the specific url form it takes
            if (SPUrlUtility.IsUrlFull(url))
            {
                if (url.StartsWith(spctx.Web.Url, StringComparison.OrdinalIgnoreCase))
                {
                    // Check Current Sharpeoint web (because this is fastest, it only checks for path in webs return null if not found...)
                    content = GetFileFromWeb(currentWeb, url.Substring(currentWeb.Url.Length).TrimStart('/'), true);
                }
                else
                {
                    int layoutPos = url.IndexOf("/_layouts/", StringComparison.OrdinalIgnoreCase);
                    if (layoutPos > 0)
                    {
                        content = GetFileFromLayoutsPath(url.Substring(layoutPos + 10));
                    }
                    else
                    {
                        // assume other sharepoint location, together with current sharepointurls it will handle Resources on all sites of the farm
                        content = GetFileFromWebUrl(url);
                    }
                }

                // Reached both when SharePoint lookups return null and when the layouts file is
                // missing on disk.
                if (content == null)
                { // try to load as external resource
                    content = GetFileFromExtern(url);
                }
            }
            else if (url.StartsWith("/"))
            {
                if (url.StartsWith("/_layouts/", StringComparison.OrdinalIgnoreCase))
                {
                    content = GetFileFromLayoutsPath(url.Substring(10));
                }
                else if (url.StartsWith(currentWeb.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase))
                {
                    // TrimEnd makes the root web's "/" count as length 0, so "/Docs/a.png" becomes
                    // "Docs/a.png"; for web "/sites/a", "/sites/a/Docs/x" becomes "Docs/x".
                    content = GetFileFromWeb(currentWeb, url.Substring(currentWeb.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'), true);
                }
                else
                {
                    // Any other server-relative path is made absolute on the current web's host
                    // and opened through a new SPSite.
                    content = GetFileFromWebUrl(GetAbsoluteUrl(currentWeb, url));

                }

                if (content == null)
                { // try to load as external resource
                    content = GetFileFromExtern(GetAbsoluteUrl(currentWeb, url));
                }
            }
            else if (url.StartsWith("_layouts/", StringComparison.OrdinalIgnoreCase))
            {
                // 9 is the length of "_layouts/"; this branch and the web-relative one below get
                // no HTTP fallback.
                content = GetFileFromLayoutsPath(url.Substring(9));
            }
            else 
            {
                // trySubweb lets a miss in the current web be retried through the URL-based
                // lookup.
                content = GetFileFromWeb(currentWeb, url, true);
            }
            
            // return our file
            return content;
        }

        private byte[] GetFileFromWeb(SPWeb web, string fileUrl)
        {
            return GetFileFromWeb(web, fileUrl, false);
        }

        private byte[] GetFileFromWeb(SPWeb web, string fileUrl, bool trySubweb)
        {
            if (string.IsNullOrEmpty(fileUrl))
            {
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format("Empty file url for export in web {0}.", web.Url));
                }

                return null;
            }

            byte[] content = null;
            // Saved so that finally restores the caller's setting even when an exception escapes.
            bool oldC = SPSecurity.CatchAccessDeniedException;

            try
            {
                // With this off, an access-denied condition comes back as an exception rather than
                // being handled by SharePoint's own access-denied response.
                SPSecurity.CatchAccessDeniedException = false;
                // get the file and its binary content
                SPFile file = web.GetFile(fileUrl);

                if (file != null && file.Exists)
                {
                    // this is the fastest way... no need for subwebs...
                    content = file.OpenBinary();
                }
                else if (trySubweb)
                {
                    // Combines the path with web.Url and opens it through a new SPSite, which
                    // finds whichever web, such as a subweb, the URL belongs to.
                    content = GetFileFromWebUrl(web, fileUrl);
                }
                else
                {
                    if (s_log.IsInfoEnabled)
                    {
                        s_log.Info(string.Format("File {0} not found in web {1}.", fileUrl, web.Url));
                    }

                }
            }
            catch (Exception e)
            {
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn(string.Format("Failed to get file {0} in web {1}", fileUrl, web.Url), e);
                }

                // Errors are rethrown, so an exception here skips DownloadContent's HTTP fallback.
                throw;
            }
            finally 
            {
                SPSecurity.CatchAccessDeniedException = oldC;
            }

            return content;
        }

        private byte[] GetFileFromWebUrl(SPWeb web, string fileUrl)
        {
            return GetFileFromWebUrl(SPUrlUtility.CombineUrl(web.Url, fileUrl));
        }

        private byte[] GetFileFromWebUrl(string fileUrl)
        {
            byte[] content = null;
        
            SPSite site = null;
            SPWeb web = null;
            bool oldC = SPSecurity.CatchAccessDeniedException;

            try
            {
                SPSecurity.CatchAccessDeniedException = false;

                // The SPSite constructor finds the site collection from the URL and throws
                // FileNotFoundException when none matches, which is caught below.
                site = new SPSite(fileUrl);
                // OpenWeb with no arguments opens the web that the constructor URL points into.
                web = site.OpenWeb();

                // GetFile is given the full URL.
                SPFile file = web.GetFile(fileUrl);

                if (file != null && file.Exists)
                {
                    content = file.OpenBinary();
                }
                else
                {
                    if (s_log.IsInfoEnabled)
                    {
                        s_log.Info(string.Format("File {0} not found in web {1}.", fileUrl, web.Url));
                    }

                }
            }
            catch (UnauthorizedAccessException)
            {
                if (s_log.IsInfoEnabled)
                {
                    s_log.Info(string.Format("Access to sharepoint site {0} denied", fileUrl));
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                if (s_log.IsInfoEnabled)
                {
                    s_log.Info(string.Format("Failed to find sharepoint site {0}", fileUrl));
                }
            }
            catch (Exception e)
            {
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn(string.Format("Failed to get file {0} from sharepoint", fileUrl), e);
                }

                throw;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldC;
                // Both objects are created in this method, so they are disposed here, web before
                // site.
                if (web != null) { web.Dispose(); web = null; }
                if (site != null) { site.Dispose(); site = null; }
            }

            return content;
        }
        

        private byte[] GetFileFromLayoutsPath(string fileUrl)
        {
            string filename = null;
            string baseDir = null;
            byte[] content = null;

            try
            {
                // "images/" maps to TEMPLATE\Images with the prefix cut off: "images/a.gif"
                // becomes TEMPLATE\Images\a.gif, while "1033/styles/x.css" goes under
                // TEMPLATE\Layouts.
                if (fileUrl.StartsWith("images/", StringComparison.OrdinalIgnoreCase))
                {
                    baseDir = SharePointUtility.GetGenericSetupPath("TEMPLATE\\Images");
                    filename = Path.Combine(baseDir, fileUrl.Substring(7));
                }
                else
                {
                    baseDir = SharePointUtility.GetGenericSetupPath("TEMPLATE\\Layouts");
                    filename = Path.Combine(baseDir, fileUrl);
                }

                // IsPathUnder rejects names whose full path leaves baseDir, for example through
                // "../" segments, so they give null like a missing file.
                if (IsPathUnder(filename, baseDir) && File.Exists(filename))
                {
                    content = File.ReadAllBytes(filename);
                }
                else
                {
                    if (s_log.IsInfoEnabled)
                    {
                        s_log.Info(string.Format("Local path {0} for file {1} not found.", filename, fileUrl));
                    }
                }
            }
            catch (Exception err)
            {
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn(string.Format("Failed to get layouts file {0}.", fileUrl), err);
                }

                throw;
            }

            return content;
        }


        private static bool IsPathUnder(string path, string baseDir)
        {
            try
            {
                // Appending the separator keeps a sibling such as "C:\x\Layouts2\a" from matching
                // the root "C:\x\Layouts\".
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // An unparseable path, such as one with invalid characters, counts as outside the
                // base folder.
                return false;
            }
        }

        private byte[] GetFileFromLocalPath(string fileUrl)
        {
            try
            {
                return File.ReadAllBytes(fileUrl);
            }
            catch (Exception e)
            {
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn(string.Format("Failed to get file from local path {0}.", fileUrl), e);
                }

                throw;
            }
        }

        private byte[] GetFileFromExtern(string fileUrl)
        {
            byte[] content = null;
            // Disposed in finally however the download ends.
            WebClient client = new WebClient();
            try
            {
                Uri uri = new Uri(fileUrl);

                // Credentials go only when there is no context or the URI belongs to a web
                // application of this farm; any other host is requested anonymously.
                if (spctx == null || SPWebApplication.Lookup(uri) != null)
                {
                    // the service account's credentials go to the farm's own web applications and the configured gallery only
                    client.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                }
                client.Headers.Add(HttpRequestHeader.UserAgent, "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SpexUtils)");
                client.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
                // A malformed URL makes the Uri constructor throw, and that exception is caught
                // below like a download failure.
                content = client.DownloadData(uri.AbsoluteUri);
            }
            catch (System.Net.WebException we)
            {
                // WebException is logged with its message only; every exception here ends in a
                // null result, so this fallback never throws to DownloadContent.
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn(string.Format("Loading external resource {0} failed with {1}.", fileUrl, we.Message));
                }
            }
            catch (Exception e)
            {
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn(string.Format("Failed to get external resource {0}.", fileUrl), e);
                }
            }
            finally
            {
                client.Dispose();
            }

            return content;
        }

        private static string GetAbsoluteUrl(SPWeb web, string siterelativeUrl)
        {
            if (siterelativeUrl.StartsWith("/"))
            {
                return new System.Uri(web.Url).GetLeftPart(UriPartial.Authority) + siterelativeUrl;
            }
            else
            {
                string siteUrl = web.Url;
                if (!siteUrl.EndsWith("/"))
                {
                    siteUrl = siteUrl + "/";
                }
                return siteUrl + siterelativeUrl;
            }
        }

        /// <summary>
        /// Empty because the downloader holds no resources of its own; SPSite and SPWeb objects are
        /// disposed inside the methods that open them.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
