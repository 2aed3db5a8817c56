/*
 * Translates between ordinary URLs and an internal wss: notation for SharePoint resources, and
 * opens those resources as URIs, SPWeb objects, streams or XML readers. SplitPath is the shared
 * parser: it breaks a wss: path into an optional site GUID, a web URL and a path inside that web,
 * and every resolving method here calls it. Resolution opens the named site or web, builds the
 * absolute resource URL and then disposes what it opened itself. Paths without the prefix go to
 * file system, HTTP or application-relative (~, appdir:) handling instead.
 */
using BrineRia.Common.Utils;
using System;
using System.Xml;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using System.IO;

namespace BrineRia.SharePointExtensions {

    #region SharePointUriResolver
    /// <summary>
    /// A Uri to the SPWeb can be created.
    /// </summary>    
    public sealed class SharepointUriResolver {

        #region Constants
        #region Exposed


        // Sharepoint Url Prefix
        public const string Prefix = "wss:";
        // Sharepoint Url schema
        public const string Schema = "wss";
        #endregion

        #region Hidden
        /// <summary>
        /// Marks a path as relative to the application directory; only ResolveUri expands it.
        /// </summary>
        const string AppDirPrefix = "appdir:";
        #endregion
        #endregion

        #region Members
        static BrineRia.Common.Logging.ILog s_log 
            = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(SharepointUriResolver).FullName);
        #endregion

        /// <summary>
        /// Test if the path is sharepoint internal
        /// </summary>
        /// <param name="path">Path that should be tested if sharepoint internal</param>
        /// <returns>true or false</returns>
        public static bool IsInternal(string path)
        {
            // Case-sensitive prefix test; a null path throws.
            return path.StartsWith(Prefix);
        }

        #region MakeInternal

        /// <summary>
        /// Uses the SharePoint context of the current request.
        /// </summary>
        public static string MakeInternal(string url) {
            return MakeInternal(SharePointContext.GetContext(), url);
        }


        public static string MakeInternal(SharePointContext spctx, string url) {            
            string result = url;
            if(url != null) {
                if(url.StartsWith(Uri.UriSchemeHttp) || url.StartsWith(Uri.UriSchemeHttps)) {
                    Uri absUri = new Uri(url);
                    try {
                        Uri spsUri = SharePointUtility.GetUrl(spctx.Web);
                        Uri spUri = SharePointUtility.GetUrl(spctx.Site);
                        if(absUri.Host == spsUri.Host && absUri.AbsolutePath.ToLower().StartsWith(spsUri.AbsolutePath.ToLower())) {
                            string resource = absUri.AbsolutePath.Substring(spsUri.AbsolutePath.Length);
                            if(!resource.StartsWith("/_layouts")) {
                                result = Prefix + "//." + resource;
                            }
                        }
                        else if(absUri.Host == spUri.Host && absUri.AbsolutePath.ToLower().StartsWith(spUri.AbsolutePath.ToLower())) {
                            string resource = absUri.AbsolutePath.Substring(spUri.AbsolutePath.Length);
                            if(!resource.StartsWith("/_layouts")) {
                                result = Prefix + "//." + resource;
                            }
                        }
                    }
                    catch(Exception) {
                        // ignore conversion error
                    }
                }
            }            
            return result;
        }
        #endregion

        #region ResolveUri with or without resolving local directories
        /// <summary>
        /// Expands appdir: and passes other paths without the wss: prefix through unchanged.
        /// </summary>
        public static Uri ResolveUri(string path) {
            return ResolveUri(path, true);
        }

        /// <summary>
        /// Resolves against SharePointUtility.CurrentWeb.
        /// </summary>
        public static Uri ResolveUri(string path, bool resolveOther) {
            return ResolveUri(SharePointUtility.CurrentWeb, path, resolveOther);
        }

        /// <summary>
        /// Resolves the Path to a Uri. Path can be a local path including wss: >> Sharepoint Internal Uri or standard Uri. If wss: path was requested the Path is resolved to
        /// a Uri that can point to another Web (with relative path) or another Sharepoint Site (when path begins with m:guid)
        /// </summary>
        /// <param name="web">SPWeb that is used when protocol specifier is "wss:".</param>
        /// <param name="path">Path that should be resolved to a Uri. Wss: Sharepoint Intenal Uri or standard Uri.</param>
        /// <param name="resolveOther">true when applicationuri paths (appdir:) should be resolved to file:/// Paths</param>
        /// <returns>A relative or absolut Uri</returns>
        public static Uri ResolveUri(SPWeb web, string path, bool resolveOther) {
            string uriString = null;
            string siteGuid = null;
            string webUrl = null;
            string pathUrl = null;

            SPWeb resolved = null;
            SPSite newsite = null;
            bool openedWeb = false;
            try {
                // For wss: paths, opens the target web and joins its URL with the path part. The
                // web is looked up in the site given by the GUID when there is one, and otherwise
                // relative to the web argument.
                if(SplitPath(path, out siteGuid, out webUrl, out pathUrl)) {
                    if(siteGuid != null) {
                        newsite = new SPSite(new Guid(siteGuid));
                        resolved = SharePointUtility.GetWeb(newsite.RootWeb, webUrl, out openedWeb);
                    }
                    else {
                        resolved = SharePointUtility.GetWeb(web, webUrl, out openedWeb);
                    }
                    Uri resolvedWeb = SharePointUtility.GetUrl(resolved);
                    uriString = SharePointUtility.ConcatUrl(resolvedWeb, pathUrl);
                }
                else
                    if(resolveOther) {
                        if(path.StartsWith(AppDirPrefix))
                            uriString = "file://" + SharePointUtility.ApplicationDirectory() + "/" + path.Substring(AppDirPrefix.Length);
                        else
                            uriString = path;
                    }
            }
            catch(Exception e) {
                throw e;
            }
            finally {
                // Only webs opened here are disposed; the web passed in stays with the caller. The
                // URI string is built before disposal, so the returned Uri does not depend on
                // these objects.
                if(openedWeb)
                    SharePointUtility.DisposeWeb(resolved);
                if(newsite != null)
                    newsite.Dispose();
            }
            if(uriString == null)
                return null;
            else
                return new Uri(uriString);
        }
        #endregion

        #region ResolveWeb
        /// <summary>
        /// Resolves against SharePointUtility.CurrentWeb.
        /// </summary>
        public static SPWeb ResolveWeb(string path) {
            return ResolveWeb(SharePointUtility.CurrentWeb, path);
        }

        /// <summary>
        /// Resolve a SPWeb for a given path (with protocol "wss://" for sharepoint path or "file://" for filesystem path )
        /// </summary>
        /// <param name="baseWeb">Base SPWeb that is used if path begins with protocol "wss://." </param>
        /// <param name="path">A path that begin or not with protocol "wss://"</param>
        /// <returns>A resolved SPWeb or null</returns>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Disposed by Helper function")]
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Disposed by Helper function")]
        public static SPWeb ResolveWeb(SPWeb baseWeb, string path) {
            // Returns null for paths without the wss: prefix. The returned web is not disposed
            // here, so its lifetime is up to the caller.
            SPWeb result = null;
            string siteGuid = null;
            string webUrl = null;
            string pathUrl = null;
            try {
                if(SplitPath(path, out siteGuid, out webUrl, out pathUrl)) {
                    if(siteGuid != null) {
                        SPSite newsite = new SPSite(new Guid(siteGuid));
                        result = SharePointUtility.GetWeb(newsite.RootWeb, webUrl);
                    }
                    else {
                        result = SharePointUtility.GetWeb(baseWeb, webUrl);
                    }
                }
            }
            catch(Exception) {
                throw;
            }
            finally {
                // do not dispose Web, it is managed outside
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Using Path data to create an Uri. Must have a wss: prefix.
        /// </summary>
        /// <param name="path">(Virtual) Path starting with wss:/</param>
        /// <returns></returns>
        internal static Uri BuildInternalUri(string path) {
            Uri result = null;
            string siteGuid = null;
            string webUrl = null;
            string pathUrl = null;

            try {
                if(SplitPath(path, out siteGuid, out webUrl, out pathUrl)) {
                    UriBuilder ub = new UriBuilder();
                    ub.Scheme = SharepointUriResolver.Schema;
                    if(siteGuid != null)
                        ub.Host = siteGuid + webUrl;
                    else
                        ub.Host = webUrl;
                    ub.Path = pathUrl;
                    result = ub.Uri;
                }
            }
            catch(Exception) {
                throw;
            }

            return result;
        }

        #region Path Splitting

        /// <summary>
        /// Split a path in Site-Guid, Web-Path und File-Path ...
        /// </summary>
        /// <param name="path">Path to split</param>
        /// <param name="siteGuid">Guid of the Site</param>
        /// <param name="webUrl">Name of the Web (relative) </param>
        /// <param name="pathUrl">Relative Path in Web</param>
        /// <returns></returns>
        private static bool SplitPath(string path, out string siteGuid, out string webUrl, out string pathUrl) {
            siteGuid = null;
            webUrl = null;
            pathUrl = null;
            bool isInternalUri = path.StartsWith(SharepointUriResolver.Prefix);
            if(isInternalUri) {
                string p = path.Substring(SharepointUriResolver.Prefix.Length);
                if(p.StartsWith("//")) {
                    // wp is the slash that ends the web part. Example: "///x" gives wp 2, so the
                    // web is empty and the path is /x. In "////x" another slash follows at index
                    // 3, so the web is "/" and the path is /x.
                    int wp = p.IndexOf("/", 2);
                    if(wp > 2) {
                        webUrl = p.Substring(2, wp - 2);
                        pathUrl = p.Substring(wp);
                    } else if(p.Substring(wp + 1, 1) == "/") {
                        webUrl = "/";
                        pathUrl = p.Substring(wp + 1);
                    } else {
                        webUrl = string.Empty;
                        pathUrl = p.Substring(wp);
                    }
                }
                else {
                    if(p.StartsWith("{")) {
                        try {
                            // The GUID keeps its braces. If the closing brace or the slash after
                            // it is missing, IndexOf or Substring throws, and that becomes an
                            // ApplicationException.
                            int spe = p.IndexOf("}");
                            int pow = p.IndexOf("/", spe);
                            siteGuid = p.Substring(0, spe + 1);

                            // The text between the brace and the slash is the web; a slash right
                            // after the brace means the root web "/".
                            if(pow > spe + 1) {
                                webUrl = p.Substring(spe + 1, pow - spe - 1);
                            }
                            else {
                                webUrl = "/";
                            }
                            pathUrl = p.Substring(pow);
                        }
                        catch(Exception e) {
                            throw new ApplicationException(String.Format("splitting path failed {0}", e.Message));
                        }
                    }
                    else {
                        pathUrl = p;
                    }
                }
            }
            return isInternalUri;
        }
        #endregion

        #region CreateStream
        /// <summary>
        /// Creating a stream from a file path or internal sharepoint path
        /// </summary>
        /// <param name="path">file to open</param>
        /// <returns>Stream of file</returns>
        [Obsolete("Use method with web", false)]
        public static Stream CreateStream(string path) {
            // The obsolete overloads fall back to SharePointUtility.CurrentWeb.
            return CreateStream(SharePointUtility.CurrentWeb, path);
        }

        [Obsolete("Use method with web", false)]
        public static Stream CreateStream(string basePath, string path) {
            return CreateStream(SharePointUtility.CurrentWeb, basePath, path, null);
        }

        public static Stream CreateStream(SPWeb web, string path) {
            return CreateStream(web, null, path, null);
        }

        public static Stream CreateStream(SPWeb web, string basePath, string path) {
            return CreateStream(web, basePath, path, null);
        }

        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Disposed by Helper function")]
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Disposed by Helper function")]
        public static Stream CreateStream(SPWeb web, string basePath, string path, string accessCfg) {
            // The caller owns the returned stream.
            Stream result = null;            
            // For wss: paths the file is read from SharePoint into memory, so the stream stays
            // usable after the webs opened here are disposed.
            if(IsInternal(path)) {

                string webUrl = null;
                string siteGuid = null;
                string pathUrl = null;
                string resourceUrl = null;
                // resolved starts as the passed web; openedWeb records whether the finally block
                // must dispose what GetWeb returned.
                SPWeb resolved = web;
                SPSite newsite = null;
                bool openedWeb = false;
                try {
                    if(SplitPath(path, out siteGuid, out webUrl, out pathUrl)) {
                        if(siteGuid != null) {
                            if(s_log.IsDebugEnabled) {
                                s_log.Debug(String.Format("Try to get '{1}' in site {0}", siteGuid, webUrl));
                            }
                            newsite = new SPSite(new Guid(siteGuid));
                            resolved = SharePointUtility.GetWeb(newsite.RootWeb, webUrl, out openedWeb);
                            if(s_log.IsDebugEnabled) {
                                s_log.Debug(String.Format("Opened Web '{1}' in site {0}", siteGuid, resolved.ID));
                            }
                        }
                        else {
                            resolved = SharePointUtility.GetWeb(web, webUrl, out openedWeb);
                        }
                        Uri resolvedWeb = SharePointUtility.GetUrl(resolved);
                        resourceUrl = SharePointUtility.ConcatUrl(resolvedWeb, pathUrl);
                    }
                    if(s_log.IsDebugEnabled) {
                        s_log.Debug(String.Format("Loading Resource '{0}' from Sharepoint", resourceUrl));
                    }
                    SPFile file = resolved.GetFile(resourceUrl);
                    result = new MemoryStream(file.OpenBinary());
                }
                finally {                    
                    // Disposes only what this method opened; the caller's web is left alone.
                    if(openedWeb) {
                        SharePointUtility.DisposeWeb(resolved);
                    }
                    if(newsite != null) {
                        SharePointUtility.DisposeSite(newsite);
                    }
                }
            }
            else {
                // is not internal sharepoint Path

                Uri basePathUri = new Uri(basePath != null ? basePath : SharePointUtility.ApplicationDirectory(web));
                // A relative path is combined with basePath or, when that is null, with the
                // application directory of web; an absolute path replaces the base.
                Uri createUri = new Uri(basePathUri, path);
                if(createUri.IsFile) {
                    if(s_log.IsDebugEnabled) {
                        s_log.Debug(String.Format("Loading Resource '{0}' from Filesystem", createUri.LocalPath));
                    }
                    // Local files are opened read-only.
                    result = new FileStream(createUri.LocalPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                }
                else {
                    // web Url
                    System.Net.WebClient wc = new System.Net.WebClient();
                    // accessCfg names an access configuration, and its credentials are attached to
                    // the WebClient; without it, no credentials are set here.
                    if(accessCfg != null) {
                        AccessConfiguration res = AccessUtility.GetConfiguration(accessCfg);
                        wc.Credentials = AccessUtility.CreateCredentials(res);
                        if(s_log.IsDebugEnabled) {
                            s_log.Debug(String.Format("Loading Resource '{0}' from Web with Credentials.", createUri.AbsoluteUri));
                        }
                    }
                    else {
                        if(s_log.IsDebugEnabled) {
                            s_log.Debug(String.Format("Loading Resource '{0}' from Web", createUri.AbsoluteUri));
                        }
                    }

                    try {
                        result = wc.OpenRead(createUri.AbsoluteUri);
                    }
                    catch(Exception e) {
                        // Network errors are rethrown through ExceptionExplainer, with the URL for
                        // context.
                        throw ExceptionExplainer.Explain(e, createUri.AbsoluteUri);
                    }
                }
            }

            return result;
        }
        #endregion

        #region CreateReader

        /// <summary>
        /// Create a XmlReader from a path that might begin with a "wss:"
        /// </summary>
        /// <param name="web">Web</param>
        /// <param name="path">Path</param>
        /// <param name="useDefaultCreds">Tells if the default credential should be used for loading but not for following</param>
        /// <returns>a new XmlReader(depending on the path</returns>
        public static XmlReader CreateReader(string path) {
            // Overloads without a web use SharePointUtility.CurrentWeb; those without
            // useDefaultCreds pass true.
            return CreateReader(SharePointUtility.CurrentWeb, path);
        }

        public static XmlReader CreateReader(string path, bool useDefaultCreds) {
            return CreateReader(SharePointUtility.CurrentWeb, null, path, useDefaultCreds);
        }

        public static XmlReader CreateReader(string basePath, string path) {
            return CreateReader(SharePointUtility.CurrentWeb, basePath, path, true);
        }

        public static XmlReader CreateReader(SPWeb web, string path) {
            return CreateReader(web, null, path, true);
        }

        public static XmlReader CreateReader(SPWeb web, string basePath, string path, bool useDefaultCreds) {
            XmlReader result = null;
            try {
                if(IsInternal(path)) {
                    string webUrl = null;
                    string siteGuid = null;
                    string pathUrl = null;
                    string resourceUrl = null;
                    SPWeb resolved = web;
                    SPSite newsite = null;

                    // A site opened from a GUID is disposed in this method once the file bytes are
                    // in memory.
                    if(SplitPath(path, out siteGuid, out webUrl, out pathUrl)) {
                        if(siteGuid != null) {
                            newsite = new SPSite(new Guid(siteGuid));
                            resolved = SharePointUtility.GetWeb(newsite.RootWeb, webUrl);
                        }
                        else {
                            resolved = SharePointUtility.GetWeb(web, webUrl);
                        }
                        Uri resolvedWeb = SharePointUtility.GetUrl(resolved);
                        resourceUrl = SharePointUtility.ConcatUrl(resolvedWeb, pathUrl);
                    }
                    if(s_log.IsDebugEnabled) {
                        s_log.Debug(String.Format("Loading internal Resource '{0}' from Sharepoint", resourceUrl));
                    }
                    SPFile file = resolved.GetFile(resourceUrl);
                    // A missing file raises an ApplicationException naming the resource and the
                    // web URL.
                    if(file == null)
                        throw new ApplicationException(String.Format("Could not open File '{0}' in Web '{1}'", resourceUrl, resolved.Url));
                    MemoryStream s = new MemoryStream(file.OpenBinary());
                    if(newsite != null)
                        newsite.Dispose();
                    XmlTextReader textReader = new XmlTextReader(s);
                    // A null XmlResolver stops the reader from fetching external entities or DTDs
                    // that the document references.
                    textReader.XmlResolver = null;
                    result = textReader;
                }
                else {
                    // is not internal sharepoint Path
                    if(path.StartsWith("~")) {
                        // Mapping is not sharepoint
                        String fileAbs =  System.Web.HttpContext.Current.Server.MapPath(path);
                        // ~ paths are mapped to a physical path through the current HTTP request
                        // and loaded with true as the second argument, whatever useDefaultCreds
                        // is.
                        result = BrineRia.Common.Utils.XmlUtility.CreateReader(fileAbs, true);
                    }
                    else {
                        result = XmlUtility.CreateReader(path, useDefaultCreds);
                    }
                }
            }
            catch(Exception e) {
                // Every failure, including the ApplicationException above, is rethrown through
                // ExceptionExplainer with the original path.
                Exception explained = ExceptionExplainer.Explain(e, path);                
                throw explained;
            }

            return result;
        }
        #endregion
    }
    #endregion SharePointUriResolver

}
