using System;
using System.Management.Automation;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using BrineRia.SharePointExtensions.Galleries;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
    public sealed class DataUtility
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(DataUtility));

        /// <summary>
        /// Tests out if a configuration section exits 
        /// </summary>
        /// <remarks>
        /// It is used to conditionally hide controls if not enabled
        /// </remarks>
        /// <param name="section"></param>
        /// <returns></returns>
        public bool HasConfiguration(string section)
        {
            // A section that is missing or fails to load gives false rather than an exception.
            object config = null;
            try
            {
                config = System.Configuration.ConfigurationManager.GetSection(section);
            }
            catch (Exception)
            {
            }
            return (config != null);
        }

        /// <summary>
        /// Determines whether the section and key exists in webconfig
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool HasConfiguration(string section, string key)
        {
            // An empty value counts the same as a missing one.
            string value = GetConfigValue(section, key);
            if (value == null || value.Length == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Gets the gallery items.
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public IList GetGalleryItems(string section, string key)
        {
            GalleryContext context = GalleryContext.GetContext();
            IGalleryManager galMgr = GalleryService.Create(context, section, key);
            return galMgr.GetItems(context);
        }

        public IList GetGalleryConfigurations(string section)
        {
            return GalleryService.GetAllConfigurations(section);
        }

        /// <summary>
        /// Gets the URL for a config item
        /// It removes the wss: prefix
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetConfigUrl(string section, string key)
        {
            return GetConfigUrl(section, key, false);
        }

        public string GetConfigUrl(string section, string key, bool includeList)
        {
            StringBuilder sb = new StringBuilder();
            string value = GetConfigValue(section, key);
            if (value != null)
            {
                string[] v = value.Split(",;".ToCharArray());
                string url = v[0];
                if (url.StartsWith("wss:"))
                    url = url.Substring(4);
                sb.Append(url);
                if (includeList && v.Length > 1)
                {
                    // Check if separator needed
                    if (!v[0].EndsWith("/"))
                        sb.Append("/");
                    sb.Append(v[1]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets the setting for a given section+key
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetConfigValue(string section, string key)
        {
            // A "$WEBAPP:" or "$FARM:" section reads a SharePoint property bag. The text after the
            // prefix is put in front of the key, so section "$FARM:Brine." with key "Url" reads
            // farm property "Brine.Url". Any exception, a null section included, gives null.
            string value = null;
            try
            {
                if (section.StartsWith("$WEBAPP:"))
                {
                    value = GetWebAppProperty(section.Substring(8) + key);
                }
                else if (section.StartsWith("$FARM:"))
                {
                    value = GetFarmProperty(section.Substring(6) + key);
                }
                else
                {
                    // Only NameValueCollection and IDictionary sections are read. An IDictionary
                    // entry that is not a string gives null.
                    object config = System.Configuration.ConfigurationManager.GetSection(section);
                    if (config != null)
                    {
                        if (config is NameValueCollection)
                        {
                            if (key != null)
                            {
                                value = ((NameValueCollection)config)[key];
                            }
                        }
                        else if (config is IDictionary)
                        {
                            if (key != null)
                            {
                                value = ((IDictionary)config)[key] as string;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return value;
        }

        /// <summary>
        /// Gets the config values for a given section.
        /// </summary>
        /// <param name="section">The section.</param>
        /// <returns></returns>
        public IList GetConfigValues(string section)
        {
            return GetConfigValues(section, null);
        }

        /// <summary>
        /// Gets the config values for a given section
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public IList GetConfigValues(string section, string emptyText)
        {
            return GetConfigValues(section, emptyText, null);
        }

        /// <summary>
        /// Gets the config values for a given section
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public IList GetConfigValues(string section, string emptyText, string keyPattern)
        {
            // A missing section, or one that is not a NameValueCollection, gives an empty list
            // without the empty entry. When present, the empty entry comes first with value "".
            ArrayList list = new ArrayList();
            NameValueCollection col = System.Configuration.ConfigurationManager.GetSection(section) as NameValueCollection;
            if (col == null)
                return list;
            Regex regex = null;
            if (keyPattern != null)
            {
                // The pattern is not anchored, so it matches anywhere in a key. An invalid pattern
                // throws here, because this method catches nothing.
                regex = new Regex(keyPattern);
            }
            if (emptyText != null)
                list.Add(new LookupValue(string.Empty, emptyText));
            foreach (string name in col.AllKeys)
            {
                bool match = true;
                if (regex != null)
                {
                    match = regex.IsMatch(name);
                }
                if (match)
                {
                    // The first argument is the config value and the second is the key, matching
                    // the empty entry's value-then-text order.
                    list.Add(new LookupValue(col[name], name));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the lisf of Libraries and List
        /// </summary>
        /// <returns></returns>
        public IList GetLists()
        {
            return GetLists(null, false);
        }

        /// <summary>
        /// Gets the lists.
        /// </summary>
        /// <param name="emptyText">The empty text.</param>
        /// <returns></returns>
        public IList GetLists(string emptyText)
        {
            return GetLists(emptyText, false);
        }

        /// <summary>
        /// Gets the lists.
        /// </summary>
        /// <param name="emptyText">The empty text.</param>
        /// <param name="includeHidden">if set to <c>true</c> includes the hidden.</param>
        /// <returns></returns>
        public IList GetLists(string emptyText, bool includeHidden)
        {
            SPWeb web = SPControl.GetContextWeb(System.Web.HttpContext.Current);
            return LookupUtility.GetLists(web, emptyText, includeHidden);
        }

        /// <summary>
        /// Returns the list of views of the context list
        /// </summary>
        /// <returns></returns>
        public IList GetViews()
        {
            return GetViews(null);
        }

        /// <summary>
        /// Gets the Views.
        /// </summary>
        /// <param name="emptyText">The empty text.</param>
        /// <returns>A lit of views from the context</returns>
        public IList GetViews(string emptyText)
        {
            SPContext ctx = SPContext.Current;
            // Returns null rather than an empty list, so callers binding the result must allow for
            // null.
            if (ctx.List == null) //Probably not in list context
                return null;
            return LookupUtility.GetViews(ctx.List, emptyText);
        }

        /// <summary>
        /// Gets the subwebs.
        /// </summary>
        /// <returns></returns>
        public IList GetSubwebs()
        {
            return GetSubwebs(null);
        }

        /// <summary>
        /// Gets the subwebs.
        /// </summary>
        /// <param name="emptyText">The empty text.</param>
        /// <returns></returns>
        public IList GetSubwebs(string emptyText)
        {
            SPWeb web = SPControl.GetContextWeb(System.Web.HttpContext.Current);
            return LookupUtility.GetSubwebs(web, emptyText);
        }

        /// <summary>
        /// Gets the groups.
        /// </summary>
        /// <returns></returns>
        public IList GetGroups()
        {
            return GetGroups(null);
        }

        /// <summary>
        /// Gets the groups.
        /// </summary>
        /// <param name="emptyText">The empty text.</param>
        /// <returns></returns>
        public IList GetGroups(string emptyText)
        {
            SPWeb web = SPControl.GetContextWeb(System.Web.HttpContext.Current);
            return LookupUtility.GetGroups(web, emptyText);
        }

        /// <summary>
        /// Sorts the specified list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        public IList Sort(IList list)
        {
            if (list == null)
                return null;
            // The adapter wraps the given list, so sorting reorders the caller's list in place.
            // The items must be mutually comparable.
            ArrayList sorted = ArrayList.Adapter(list);
            sorted.Sort();
            return sorted;
        }
        public IList SortLookupByKey(IList list)
        {
            return LookupUtility.SortByKey(list);
        }

        public IList SortLookupByTitle(IList list)
        {
            return LookupUtility.SortByTitle(list);
        }

        #region Web.Config settings

        private static string GetWebAppProperty(string propName)
        {
            return GetWebAppProperty(HttpContext.Current, propName);
        }

        /// <summary>
        /// Gets an application WEBAPP property for the specified web application.
        /// </summary>
        /// <param name="propName">Name of the property.</param>
        /// <returns>The property value or null if not found</returns>
        private static string GetWebAppProperty(HttpContext context, string propName)
        {
            // Needs a SharePoint context for the request. The stored object is returned as its
            // ToString().
            SPContext cx = SPContext.GetContext(context);
            SPWebApplication webApp = cx.Site.WebApplication;
            object propVal = webApp.Properties[propName];
            if (propVal != null)
                return propVal.ToString();
            return null;
        }

        private static string GetFarmProperty(string propName)
        {
            return GetFarmProperty(HttpContext.Current, propName);
        }

        /// <summary>
        /// Gets an application FARM property for the specified web application.
        /// </summary>
        /// <param name="propName">Name of the property.</param>
        /// <returns>The property value or null if not found</returns>
        private static string GetFarmProperty(HttpContext context, string propName)
        {
            SPContext cx = SPContext.GetContext(context);
            // The farm is reached through the web application of the context site.
            SPFarm farm = cx.Site.WebApplication.Farm;

            object propVal = farm.Properties[propName];
            if (propVal != null)
                return propVal.ToString();
            return null;
        }
        #endregion
    }
}
