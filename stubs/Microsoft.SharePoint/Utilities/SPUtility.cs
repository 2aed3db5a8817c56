// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Resources;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// Utilities.
    /// </summary>
    public static partial class SPUtility
    {
        /// <summary>
        /// The prefix of URLs relative to the site collection.
        /// </summary>
        public const string SiteRelativeUrlPrefix = "~sitecollection/";

        /// <summary>
        /// The prefix of URLs relative to the web.
        /// </summary>
        public const string WebRelativeUrlPrefix = "~site/";

        /// <summary>
        /// The folder of the hive (the host's data folder), or a folder under it; '\' in the sub path is taken as a separator.
        /// </summary>
        public static string GetGenericSetupPath(string strSubDir)
        {
            SPFarm farm = SPFarm.Local;
            if (farm == null)
            {
                throw new InvalidOperationException("There is no farm in this process.");
            }
            if (string.IsNullOrEmpty(strSubDir))
            {
                return farm.SetupPath;
            }
            return Path.Combine(farm.SetupPath, strSubDir.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The hive has one version here (15): the same folder as GetGenericSetupPath.
        /// </summary>
        public static string GetVersionedGenericSetupPath(string strSubDir, int compatibilityLevel)
        {
            return GetGenericSetupPath(strSubDir);
        }

        /// <summary>
        /// The compatibility level of the current request's site; every site of this stand-in is at 15 (SharePoint 2013).
        /// </summary>
        public static int ContextCompatibilityLevel
        {
            get { return 15; }
        }

        /// <summary>
        /// The server-relative path of the current request.
        /// </summary>
        public static string OriginalServerRelativeRequestUrl
        {
            get
            {
                HttpContext http = HttpContext.Current;
                return http == null ? null : http.Request.Url.AbsolutePath;
            }
        }

        /// <summary>
        /// Joins two URL parts with one slash.
        /// </summary>
        public static string ConcatUrls(string firstPart, string secondPart)
        {
            if (string.IsNullOrEmpty(firstPart))
            {
                return secondPart;
            }
            if (string.IsNullOrEmpty(secondPart))
            {
                return firstPart;
            }
            return firstPart.TrimEnd('/') + "/" + secondPart.TrimStart('/');
        }

        /// <summary>
        /// Resolves ~site/, ~sitecollection/ and ~layouts/ (or ~sitelayouts/) against the current request's web and site;
        /// other URLs are returned as they are.
        /// </summary>
        public static string GetServerRelativeUrlFromPrefixedUrl(string url)
        {
            if (url == null)
            {
                return null;
            }
            SPContext context = SPContext.Current;
            if (url.StartsWith(WebRelativeUrlPrefix, StringComparison.OrdinalIgnoreCase) && context != null)
            {
                return ConcatUrls(context.Web.ServerRelativeUrl, url.Substring(WebRelativeUrlPrefix.Length));
            }
            if (url.StartsWith(SiteRelativeUrlPrefix, StringComparison.OrdinalIgnoreCase) && context != null)
            {
                return ConcatUrls(context.Site.ServerRelativeUrl, url.Substring(SiteRelativeUrlPrefix.Length));
            }
            if (url.StartsWith("~sitelayouts/", StringComparison.OrdinalIgnoreCase) && context != null)
            {
                return ConcatUrls(context.Web.ServerRelativeUrl, "_layouts/15/" + url.Substring("~sitelayouts/".Length));
            }
            if (url.StartsWith("~sitecollectionlayouts/", StringComparison.OrdinalIgnoreCase) && context != null)
            {
                return ConcatUrls(context.Site.ServerRelativeUrl, "_layouts/15/" + url.Substring("~sitecollectionlayouts/".Length));
            }
            if (url.StartsWith("~layouts/", StringComparison.OrdinalIgnoreCase))
            {
                return "/_layouts/15/" + url.Substring("~layouts/".Length);
            }
            return url;
        }

        /// <summary>
        /// The URL of a file under LAYOUTS (images under IMAGES), with a ?rev= token made from the file's content,
        /// so that a browser fetches a changed file anew.
        /// </summary>
        public static string MakeBrowserCacheSafeLayoutsUrl(string name, bool isImage)
        {
            string path = (name ?? "").TrimStart('/');
            string url = isImage ? "/_layouts/15/images/" + path : "/_layouts/15/" + path;
            string file = GetGenericSetupPath(Path.Combine("TEMPLATE", isImage ? "IMAGES" : "LAYOUTS", path));
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return url + "?rev=" + HttpUtility.UrlEncode(Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(file))));
            }
        }

        /// <summary>
        /// The value of a resource reference "$Resources:file,key" (or "$Resources:key" with defaultResourceFile),
        /// read from file[.culture].resx in the hive's Resources folder. Text that is not a reference, and a
        /// reference that is not found, come back as they are, as in SharePoint.
        /// </summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (source == null || !source.StartsWith("$Resources:", StringComparison.OrdinalIgnoreCase))
            {
                return source;
            }
            string reference = source.Substring("$Resources:".Length).TrimEnd(';');
            string file = defaultResourceFile;
            string key = reference;
            int comma = reference.IndexOf(',');
            if (comma >= 0)
            {
                file = reference.Substring(0, comma);
                key = reference.Substring(comma + 1);
            }
            if (string.IsNullOrEmpty(file) || SPFarm.Local == null)
            {
                return source;
            }
            string folder = GetGenericSetupPath("Resources");
            CultureInfo culture = language == 0 ? CultureInfo.InvariantCulture : new CultureInfo((int)language);
            foreach (string candidate in new string[] { file + "." + culture.Name + ".resx", file + "." + culture.TwoLetterISOLanguageName + ".resx", file + ".resx" })
            {
                string path = Path.Combine(folder, candidate);
                if (!File.Exists(path))
                {
                    continue;
                }
                string value = ReadResx(path, key);
                if (value != null)
                {
                    return value;
                }
            }
            return source;
        }

        private static string ReadResx(string path, string key)
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.Load(path);
            foreach (System.Xml.XmlElement data in document.GetElementsByTagName("data"))
            {
                if (data.GetAttribute("name") == key)
                {
                    System.Xml.XmlNode value = data.SelectSingleNode("value");
                    return value == null ? "" : value.InnerText;
                }
            }
            return null;
        }

        /// <summary>
        /// The display name and e-mail of the login: the site user's when the web knows the user, else the account
        /// part of the login and no e-mail (there is no directory here). Returns true when the user was found.
        /// </summary>
        public static bool GetNTFullNameandEmailfromLogin(SPWeb web, string login, out string dispName, out string email)
        {
            SPUser user = web == null ? null : web.SiteUsers.Find(login);
            if (user != null)
            {
                dispName = user.Name;
                email = user.Email;
                return true;
            }
            dispName = AccountName(login);
            email = "";
            return false;
        }

        public static bool GetNTFullNameandEmailfromLogin(SPGlobalAdmin globalAdmin, string login, out string dispName, out string email)
        {
            dispName = AccountName(login);
            email = "";
            return false;
        }

        private static string AccountName(string login)
        {
            if (login == null)
            {
                return null;
            }
            int cut = Math.Max(login.LastIndexOf('\\'), login.LastIndexOf('|'));
            return cut >= 0 ? login.Substring(cut + 1) : login;
        }

        /// <summary>
        /// The login of the claim that stands for all authenticated users.
        /// </summary>
        public static string GetAllAuthenticatedUsers(SPWeb web)
        {
            return "c:0(.s|true";
        }

        /// <summary>
        /// The current user is always known here (the request's user or the process account, see SPWeb.CurrentUser).
        /// </summary>
        public static bool EnsureAuthentication(SPWeb web)
        {
            return web == null || web.CurrentUser != null;
        }

        /// <summary>
        /// Ends the current request with 401 Unauthorized; outside a request, throws the exception.
        /// </summary>
        public static void HandleAccessDenied(Exception ex)
        {
            HttpContext http = HttpContext.Current;
            if (http == null || SPSecurity.SuppressAccessDeniedRedirect)
            {
                throw ex is UnauthorizedAccessException ? (UnauthorizedAccessException)ex : new UnauthorizedAccessException(ex == null ? "Access denied." : ex.Message, ex);
            }
            http.Response.StatusCode = 401;
            http.Response.Write("Access denied.");
            http.Response.End();
        }

        /// <summary>
        /// Redirects the current response. UseSource takes the Source query string parameter when there is one;
        /// RelativeToLayoutsPage puts the URL under /_layouts/15/; CheckUrl refuses URLs on other hosts.
        /// Returns false when nothing was redirected.
        /// </summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            return Redirect(url, flags, context, null);
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            if (context == null)
            {
                return false;
            }
            string target = url;
            if ((flags & SPRedirectFlags.UseSource) != 0)
            {
                string source = context.Request.QueryString["Source"];
                if (!string.IsNullOrEmpty(source))
                {
                    target = source;
                }
            }
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }
            if ((flags & (SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.RelativeToLocalizedLayoutsPage)) != 0 && !target.StartsWith("/") && !SPUrlUtility.IsUrlFull(target))
            {
                target = "/_layouts/15/" + target;
            }
            if ((flags & SPRedirectFlags.CheckUrl) != 0 && SPUrlUtility.IsUrlFull(target))
            {
                Uri uri = new Uri(target);
                if (!string.Equals(uri.Authority, context.Request.Url.Authority, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(queryString))
            {
                target += (target.IndexOf('?') >= 0 ? "&" : "?") + queryString;
            }
            context.Response.Redirect(target, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        /// <summary>
        /// There are no form digests in this stand-in: every post is taken as valid.
        /// </summary>
        public static bool ValidateFormDigest()
        {
            return true;
        }

        /// <summary>
        /// Creates an empty wiki page at the server-relative URL in the wiki library; throws SPException when
        /// a file is there already.
        /// </summary>
        public static SPFile CreateNewWikiPage(SPList wikiList, string serverRelativePageUrl)
        {
            return wikiList.RootFolder.Files.Add(serverRelativePageUrl, SPTemplateFileType.WikiPage);
        }

        public static long HexStringToLong(string hexString)
        {
            return long.Parse(hexString, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True for SharePoint's save conflict errors (HRESULT 0x81020015, 0x81020037), in the exception or an inner one.
        /// </summary>
        public static bool IsSaveConflictException(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is SPException && (e.HResult == unchecked((int)0x81020015) || e.HResult == unchecked((int)0x81020037)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the ISO 8601 date and time of CAML data (yyyy-MM-ddTHH:mm:ssZ) as a local time.
        /// </summary>
        public static DateTime CreateSystemDateTimeFromXmlDataDateTimeFormat(string strDateTime)
        {
            return DateTime.Parse(strDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
        }

        /// <summary>
        /// Writes the date and time as CAML data does (yyyy-MM-ddTHH:mm:ssZ), without converting it.
        /// </summary>
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue)
        {
            return dtValue.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sends the mail through the SMTP server of the web's web application (its outbound mail service instance)
        /// from its sender address. Returns false when no outbound mail server is set, or sending fails, as SharePoint does.
        /// </summary>
        public static bool SendEmail(SPWebApplication webApplication, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            SPOutboundMailServiceInstance server = webApplication == null ? null : webApplication.OutboundMailServiceInstance;
            if (server == null || string.IsNullOrEmpty(server.Server.Address) || string.IsNullOrEmpty(to))
            {
                return false;
            }
            string body = fHtmlEncode ? SPEncode.HtmlEncode(htmlBody) : htmlBody;
            if (fAppendHtmlTag)
            {
                body = "<html><body>" + body + "</body></html>";
            }
            try
            {
                using (MailMessage message = new MailMessage())
                {
                    message.From = new MailAddress(webApplication.OutboundMailSenderAddress);
                    foreach (string address in to.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        message.To.Add(address.Trim());
                    }
                    if (!string.IsNullOrEmpty(webApplication.OutboundMailReplyToAddress))
                    {
                        message.ReplyToList.Add(webApplication.OutboundMailReplyToAddress);
                    }
                    message.Subject = subject;
                    message.Body = body;
                    message.IsBodyHtml = true;
                    using (SmtpClient client = new SmtpClient(server.Server.Address))
                    {
                        client.Send(message);
                    }
                }
                return true;
            }
            catch (SmtpException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            return SendEmail(web.Site.WebApplication, fAppendHtmlTag, fHtmlEncode, to, subject, htmlBody);
        }
    }

    [Flags]
    public enum SPRedirectFlags
    {
        Default = 0,
        CheckUrl = 1,
        Trusted = 2,
        RelativeToLayoutsPage = 4,
        RelativeToLocalizedLayoutsPage = 8,
        UseSource = 16,
        DoNotEncodeUrl = 32,
        Static = 64,
        DoNotEndResponse = 128
    }

    /// <summary>
    /// Where a security-trimmed control looks for the permissions.
    /// </summary>
    public enum PermissionContext
    {
        CurrentSite = 0,
        RootSite = 1,
        CurrentList = 2,
        CurrentItem = 3,
        CurrentFolder = 4
    }

    /// <summary>
    /// Whether all the permissions are needed, or any one.
    /// </summary>
    public enum PermissionMode
    {
        All = 0,
        Any = 1
    }

    /// <summary>
    /// Checks the current user's permissions for security-trimmed controls.
    /// </summary>
    public static partial class RightsSensitiveVisibilityHelper
    {
        /// <summary>
        /// True when the current user has all (or any, by the mode) of the permissions on the web, root web, list
        /// or item of the context.
        /// </summary>
        public static bool UserHasRights(PermissionContext permissionContext, SPBasePermissions permissions, PermissionMode permissionMode, SPContext renderContext, string pageToCheck, string originalObjectUrl)
        {
            SPContext context = renderContext ?? SPContext.Current;
            if (context == null)
            {
                return false;
            }
            SPSecurableObject target = context.Web;
            if (permissionContext == PermissionContext.RootSite)
            {
                target = context.Site.RootWeb;
            }
            else if (permissionContext == PermissionContext.CurrentList && context.List != null)
            {
                target = context.List;
            }
            else if ((permissionContext == PermissionContext.CurrentItem || permissionContext == PermissionContext.CurrentFolder) && context.ListItem != null)
            {
                target = context.ListItem;
            }
            SPBasePermissions effective = target.EffectiveBasePermissions;
            if (permissionMode == PermissionMode.Any)
            {
                return permissions == SPBasePermissions.EmptyMask || (effective & permissions) != SPBasePermissions.EmptyMask;
            }
            return (effective & permissions) == permissions;
        }
    }
}
