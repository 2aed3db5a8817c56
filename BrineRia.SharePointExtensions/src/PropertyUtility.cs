using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.SharePoint.Administration;
using System.Web;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Helper class to read properties from SPContext, SPWeb, SPSite, etc...
    /// One advantages reading from variations define below, is that they may return "dynamic" properties
    /// So is possible to call GetPropertyValue(context, "[title]") to read current title from web.
    /// Another important advantage is that inherited properties are loaded per request. With standard SharePoint methods
    /// is quite inefficient to inherit root web propertied for each request. With this implementation, this reading is plenty cached. 
    /// </summary>
    public sealed class PropertyUtility
    {
        #region Constants and Statics
        private static readonly string[] LineSeparators = new string[] { "\r\n", "\n", ";#" };
        private static readonly char[] Whitespaces = new char[] { ' ', '\t' };
        private static ILog s_log = LogFactory.GetLogger(typeof(PropertyUtility));

        const string CacheRootProperties = "bbspex_rootproperties";
        const string CacheWebProperties = "bbspex_webproperties";
        #endregion

        #region Constructors
        /// <summary>
        /// Only static members are used, so instances are not allowed.
        /// </summary>
        private PropertyUtility() { }
        #endregion

        #region Static Methods
        /// <summary>
        /// Returns a property from property bag current web. If not found, gets property from root web.
        /// This version recognize special properties so GetPropertyValue(context, "[title]") returns current web title.
        /// </summary>
        /// <param name="context">HttpContext. Normally inside Page Methods or Handlers.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <returns></returns>
        public static string GetPropertyValue(HttpContext context, string propertyName)
        {
            // This overload inherits from the root web by default, while GetProperty defaults to
            // no inheritance.
            return GetPropertyValue(context, propertyName, true);
        }

        /// <summary>
        /// Returns a property from property bag current web.
        /// This version recognize special properties so GetPropertyValue(context, "[title]") returns current web title.
        /// If not found, if inheritedRoot is true, gets property from root web.
        /// </summary>
        /// <param name="context">HttpContext. Normally inside Page Methods or Handlers.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <param name="inheritedRoot">if true, inherits properties from Root Web</param>
        /// <returns></returns>
        public static string GetPropertyValue(HttpContext context, string propertyName, bool inheritedRoot)
        {
            if (context == null) return null;
            if (propertyName == null) return null;

            // The site and web belong to the current request and are not disposed here.
            SPSite site = SPControl.GetContextSite(context);
            SPWeb web = SPControl.GetContextWeb(context);
            string propretyValue = null;
            bool catchAccessDeniedException = site.CatchAccessDeniedException;
            // Any exception inside is swallowed, so a failing read, including access denied,
            // returns null (or whatever was assigned before the failure).
            try
            {
                // Set to false so that an access-denied error throws here instead of being handled
                // by SharePoint's own access-denied response; the previous value is restored in
                // finally.
                site.CatchAccessDeniedException = false;
                switch (propertyName)
                {
                    case "[title]": propretyValue = web.Title; break;
                    case "[url]": propretyValue = web.Url; break;
                    case "[description]": propretyValue = web.Description; break;
                    case "[serverurl]": propretyValue = web.ServerRelativeUrl; break;
                    case "[site.title]": propretyValue = site.RootWeb.Title; break;
                    case "[site.url]": propretyValue = site.Url; break;
                    case "[site.serverurl]": propretyValue = site.ServerRelativeUrl; break;
                    case "[page.url]": propretyValue = SPWeb.OriginalBaseUrl(context.Request); break;
                    case "[page.path]": propretyValue = context.Request.Url.AbsolutePath; break;
                    case "[page.query]": propretyValue = context.Request.Url.Query; break;
                    // Builds "url, name", the text form of a SharePoint hyperlink field value.
                    case "[portal.link]": propretyValue = site.PortalUrl + ", " + site.PortalName; break;
                    case "[portal.name]": propretyValue = site.PortalName; break;
                    case "[portal.url]": propretyValue = site.PortalUrl; break;
                    // Same "url, description" form with a mailto link. If Owner is null, the
                    // exception is swallowed and null is returned.
                    case "[owner.link]": propretyValue = "mailto:" + site.Owner.Email + ", " + site.Owner.Name; break;
                    case "[owner.id]": propretyValue = site.Owner.ID.ToString(); break;
                    case "[owner.name]": propretyValue = site.Owner.Name; break;
                    case "[owner.login]": propretyValue = site.Owner.LoginName; break;
                    case "[owner.mail]": propretyValue = site.Owner.Email; break;
                    case "[owner2.link]": propretyValue = "mailto:" + site.SecondaryContact.Email + ", " + site.SecondaryContact.Name; break;
                    case "[owner2.id]": if (site.SecondaryContact != null) propretyValue = site.SecondaryContact.ID.ToString(); break;
                    case "[owner2.name]": if (site.SecondaryContact != null) propretyValue = site.SecondaryContact.Name; break;
                    case "[owner2.login]": if (site.SecondaryContact != null) propretyValue = site.SecondaryContact.LoginName; break;
                    case "[owner2.mail]": if (site.SecondaryContact != null) propretyValue = site.SecondaryContact.Email; break;
                    // The current user is only read for authenticated requests; anonymous requests
                    // get null.
                    case "[user.link]": if (context.User.Identity.IsAuthenticated) propretyValue = "mailto:" + web.CurrentUser.Email + ", " + web.CurrentUser.Name; break;
                    case "[user.id]": if (context.User.Identity.IsAuthenticated) propretyValue = web.CurrentUser.ID.ToString(); break;
                    case "[user.name]": if (context.User.Identity.IsAuthenticated) propretyValue = web.CurrentUser.Name; break;
                    case "[user.login]": if (context.User.Identity.IsAuthenticated) propretyValue = web.CurrentUser.LoginName; break;
                    case "[user.mail]": if (context.User.Identity.IsAuthenticated) propretyValue = web.CurrentUser.Email; break;
                    // Uses server local time, formatted with the current thread culture.
                    case "[today]":
                        DateTime now = DateTime.Now;
                        propretyValue = now.ToShortDateString();
                        break;
                    case "[now]": propretyValue = DateTime.Now.ToString(); break;
                        
                    default:
                        // A null result means the key is absent from this web's property bag.
                        propretyValue = web.Properties[propertyName];
                        // If is not found and is not root Web, find for property in root web
                        if (inheritedRoot && propretyValue == null && !web.IsRootWeb)
                        {
                            propretyValue = GetRootProperty(context, propertyName);
                        }
                        break;
                }
                
            }
            catch (Exception)
            {
            }
            finally
            {
                site.CatchAccessDeniedException = catchAccessDeniedException;
            }
            return propretyValue;
        }
        /// <summary>
        /// Returns a property from property bag current web.
        /// </summary>
        /// <param name="context">HttpContext. Normally inside Page Methods or Handlers.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <returns></returns>
        public static string GetProperty(HttpContext context, string propertyName)
        {
            // Defaults to no root inheritance, unlike GetPropertyValue.
            return GetProperty(context, propertyName, false);
        }
        /// <summary>
        /// Returns a property from property bag current web. 
        /// If not found, if inheritedRoot is true, gets property from root web.
        /// </summary>
        /// <param name="context">HttpContext. Normally inside Page Methods or Handlers.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <param name="inheritedRoot">if true, inherits properties from Root Web</param>
        /// <returns></returns>
        public static string GetProperty(HttpContext context, string propertyName, bool inheritedRoot)
        {
            if (context == null) return null;
            if (propertyName == null) return null;

            SPSite site = SPControl.GetContextSite(context);
            SPWeb web = SPControl.GetContextWeb(context);
            string propretyValue = null;
            try
            {
                propretyValue = web.Properties[propertyName];
                // If is not found and is not root Web, find for property in root web
                if (inheritedRoot && propretyValue == null && !web.IsRootWeb)
                {
                    propretyValue = GetRootProperty(context, propertyName);
                }
            }
            catch (Exception)
            {
            }
            return propretyValue;
        }
        /// <summary>
        /// Returns a property from Farm settings level
        /// </summary>
        /// <param name="propertyName">Name of property.</param>
        /// <returns></returns>
        public static string GetFarmProperty(string propertyName)
        {
            SPFarm farm = SPFarm.Local;
            // "as string" turns a missing or non-string value into null.
            return farm.Properties[propertyName] as string;
        }
        /// <summary>
        /// Returns a property from Web Application settings level
        /// </summary>
        /// <param name="webapp">Web application.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <returns></returns>
        public static string GetWebApplicationProperty(SPWebApplication webapp, string propertyName)
        {
            return GetWebApplicationProperty(webapp, propertyName, false);
        }
        /// <summary>
        /// Returns a property from Web Application settings level. If not found, returns property from Farm settings.
        /// </summary>
        /// <param name="webapp">Web application.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <returns></returns>
        public static string GetWebApplicationProperty(SPWebApplication webapp, string propertyName, bool inheritFarm)
        {
            string property = null;
            if (webapp != null)
            {
                property = webapp.Properties[propertyName] as string;
            }
            if (property == null)
            {
                // When no web application is given, the local farm is used.
                SPFarm farm = webapp != null ? webapp.Farm : SPFarm.Local;
                property = farm.Properties[propertyName] as string;
            }
            return property;
        }

        /// <summary>
        /// Returns a property from root root property bag.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        static string GetRootProperty(HttpContext context, string propName)
        {
            StringDictionary dict = GetRootProperties(context);
            if (dict == null) return null;
            // StringDictionary keys are case-insensitive, so "MyProp" and "myprop" find the same
            // root property.
            return dict[propName];
        }

        static StringDictionary GetRootProperties(HttpContext context)
        {

            StringDictionary dict = null;
            if (context != null)
            {
                // Root properties are cached in HttpContext.Items, so the elevated root web read
                // happens at most once per request.
                dict = context.Items[CacheRootProperties] as StringDictionary;
            }
            if (dict == null)
            {
                dict = new StringDictionary();
                string siteUrl = SPContext.GetContext(context).Site.Url;
                // Runs elevated so that users without rights on the root web still inherit its
                // properties. A new SPSite is opened from the URL because the context site carries
                // the current user's token.
                SPSecurity.CodeToRunElevated code = new SPSecurity.CodeToRunElevated(() =>
                {
                    using (SPSite rootSite = new SPSite(siteUrl))
                    {
                        GetRootPropertiesInner(rootSite, dict);
                    }
                });
                SPSecurity.RunWithElevatedPrivileges(code);

                if(context != null)
                {
                    // Later lookups in the same request reuse this dictionary, so root web changes
                    // made during the request are not seen.
                    context.Items[CacheRootProperties] = dict;
                }
            }
            return dict;
        }


        /// <summary>
        /// RootWeb belongs to the SPSite and is disposed along with it by the caller's using block.
        /// </summary>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_140, "Uses Rootweb")]
        static void GetRootPropertiesInner(SPSite site, StringDictionary dict)
        {
            SPWeb rootWeb = site.RootWeb;
            Hashtable allProps = rootWeb.AllProperties;
            foreach (string key in allProps.Keys)
            {
                // Keys starting with "vti_" are SharePoint's internal system properties and are
                // not copied. Null values are also left out, so they read as "not found".
                if (!key.StartsWith("vti_"))
                {
                    object val = allProps[key];
                    if (val != null)
                        dict.Add(key, val.ToString());
                }
            }
        }

        /// <summary>
        /// Returns a property from property bag current web.
        /// </summary>
        /// <param name="spctx">SharePoint context.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <returns></returns>
        public static string GetProperty(SharePointContext spctx, string propertyName)
        {
            return GetProperty(spctx, propertyName, false);
        }

        /// <summary>
        /// Returns a property from property bag current web.
        /// If not found, if inheritedRoot is true, gets property from root web.
        /// </summary>
        /// <param name="spctx">SharePoint context.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <param name="inheritedRoot">if true, inherits properties from Root Web</param>
        /// <returns></returns>
        public static string GetProperty(SharePointContext spctx, string propertyName, bool inheritedRoot)
        {
            if (spctx == null) return null;
            if (propertyName == null) return null;

            return GetProperty(spctx.Web, propertyName, inheritedRoot);
        }

        /// <summary>
        /// Returns a property from property bag current web. 
        /// </summary>
        /// <param name="web">SPWeb.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <returns></returns>
        public static string GetProperty(SPWeb web, string propertyName)
        {
            return GetProperty(web, propertyName, false);
        }

        /// <summary>
        /// Returns a property from property bag current web. 
        /// If not found, if inheritedRoot is true, gets property from root web.
        /// </summary>
        /// <param name="web">SPWeb.</param>
        /// <param name="propertyName">Name of property.</param>
        /// <param name="inheritedRoot">if true, inherits properties from Root Web</param>
        /// <returns></returns>
        public static string GetProperty(SPWeb web, string propertyName, bool inheritedRoot)
        {
            if (web == null) return null;
            if (propertyName == null) return null;

            string propretyValue = null;

            try
            {
                propretyValue = web.Properties[propertyName];
                // If is not found and is not root Web, find for property in root web
                if (inheritedRoot && propretyValue == null && !web.IsRootWeb)
                {
                    // Unlike the HttpContext overloads, this root lookup is neither cached nor
                    // elevated. It uses the caller's rights on every call, and a denied read
                    // yields null.
                    propretyValue = GetRootProperty(web, propertyName);
                }
            }
            catch (Exception)
            {
            }
            return propretyValue;
        }


        /// <summary>
        /// Transform from a typical list string into a List object.
        /// </summary>
        /// <param name="listString"></param>
        /// <returns></returns>
        internal static IList<string> ReadAsList(string listString)
        {
            return ReadAsList(listString, null);
        }
        /// <summary>
        /// Transform from a typical list string into a List object.
        /// </summary>
        /// <param name="listString"></param>
        /// <param name="comment">If set ignores lines from comment input</param>
        /// <returns></returns>
        internal static IList<string> ReadAsList(string listString, string comment)
        {
            // Null or empty input returns null rather than an empty list.
            if (string.IsNullOrEmpty(listString)) return null;
            IList<string> list = new List<string>();
            // Items may be split by CRLF, LF or ";#". For example, "a\r\nb;#c" gives "a", "b" and
            // "c".
            string[] words = listString.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in words)
            {
                // Whitespace-only entries are dropped, but kept entries are not trimmed. A comment
                // prefix therefore only matches at the very start, so " #x" is kept.
                if (line == null || line.Trim().Length == 0) continue;
                if (!string.IsNullOrEmpty(comment) && line.StartsWith(comment)) continue;
                list.Add(line);
            }
            return list;
        }
        internal static IDictionary<string, string> ReadAsDictionary(string listString, string token)
        {
            return ReadAsDictionary(listString, token, null);
        }
        internal static IDictionary<string, string> ReadAsDictionary(string listString, string token, string comment)
        {
            return ReadAsDictionary(listString, token, comment, false);
        }

        internal static IDictionary<string, string> ReadAsDictionary(string listString, string token, string comment, bool addKeysWithoutToken)
        {
            // Null or empty input returns null rather than an empty dictionary.
            if (string.IsNullOrEmpty(listString)) return null;
            IDictionary<string, string> dictionary = null;
            string[] words = listString.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries);
            dictionary = new Dictionary<string, string>();
            foreach (string line in words)
            {
                if (line == null || line.Trim().Length == 0) continue;
                if (!string.IsNullOrEmpty(comment) && line.StartsWith(comment)) continue;
                int indexOf;
                if (token == null)
                {
                    // With no token, the key ends at the first space or tab, and the separator
                    // length is taken as 1.
                    indexOf = line.IndexOfAny(Whitespaces);
                }
                else
                {
                    indexOf = line.IndexOf(token);
                }
                // A separator at position 0 would give an empty key, so such lines are handled
                // like lines without a separator. With token "=", "key = value" gives key "key"
                // and value "value", "key=" gives a null value, and "key= " gives "".
                if (indexOf > 0)
                {
                    string key = line.Substring(0, indexOf).Trim();
                    // If exists, ignores newer
                    if (key.Length > 0 && !dictionary.ContainsKey(key))
                    {
                        string value = null;
                        int tokenLength = token != null ? token.Length : 1;
                        if (indexOf + tokenLength < line.Length)
                            value = line.Substring(indexOf + tokenLength).Trim();
                        dictionary.Add(key, value);
                    }
                }
                else if (addKeysWithoutToken && !dictionary.ContainsKey(line.Trim()))
                {
                    dictionary.Add(line.Trim(), null);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// RootWeb belongs to web.Site and must not be disposed here.
        /// </summary>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_140, "Uses Rootweb")]
        static string GetRootProperty(SPWeb web, string propertyName)
        {
            SPSite site = web.Site;
            bool catchAccessDeniedException = site.CatchAccessDeniedException;
            string propretyValue = null;
            try
            {
                // Same save, set to false, and restore pattern as in GetPropertyValue, so a denied
                // root web read throws into the empty catch and returns null.
                site.CatchAccessDeniedException = false;
                SPWeb rootWeb = site.RootWeb;
                propretyValue = rootWeb.Properties[propertyName];
            }
            catch (Exception)
            {
            }
            finally
            {
                site.CatchAccessDeniedException = catchAccessDeniedException;
            }
            return propretyValue;
        }
        #endregion
    }
}
