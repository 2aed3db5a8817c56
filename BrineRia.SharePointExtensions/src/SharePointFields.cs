/*
 * Holds the small types that map configuration keys to SharePoint field and view names, and
 * SharepointConfigurationResolver, which reads configuration XML kept in SharePoint property bags.
 * A name prefixed with farm:, webapp:, site: or web: selects the farm, the web application, the
 * site collection's root web or the given web, and the rest of the name is the property key.
 * GetConfigId turns such a name into a cache key qualified by the owning scope. ResolveXml reads
 * the property and parses it into an XmlNode, returning null when the property is missing,
 * inaccessible or not XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;



namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Configuration for Sharepoint Field Mapping
    /// </summary>
    public sealed class SharePointFieldConfiguration
    {
        private String key;
        private String fieldName;
        private Boolean readOnly;

        /// <summary>
        /// Key
        /// </summary>
        public String Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        /// <summary>
        /// The name of a CLR Type-Converter
        /// </summary>
        [ObsoleteAttribute("Please use ItemUtility to format values")]
        public String Converter
        {
            get
            {
                return null;
            }
            // Throwing on every set, including null, makes any configuration that assigns a
            // converter fail visibly rather than being ignored.
            set
            {
                throw new NotSupportedException("Setting converter in SharePointFieldConfiguration not supported.");
            }
        }

        /// <summary>
        /// Name of Formatting Class
        /// </summary>
        internal String FormatHint 
        {
            get
            {
                return formatHint;
            }
            set 
            {
                formatHint = value;
            }
        }   
        private String formatHint;

        /// <summary>
        /// Name of ParsingClass
        /// </summary>
        internal String ParseHint
        {
            get
            {
                return parseHint;
            }
            set
            {
                parseHint = value;
            }
        }   
        private String parseHint;

        /// <summary>
        /// Readonly Flag
        /// </summary>
        public Boolean ReadOnly
        {
            get
            {
                return readOnly;
            }
            set
            {
                readOnly = value;
            }
        }

        /// <summary>
        /// Name of Sharepoint List Field
        /// </summary>
        public String FieldName
        {
            get { return fieldName; }
            set { fieldName = value; }
        }
    }

    /// <summary>
    /// Configuration for Sharepoint View Mapping
    /// </summary>
    public sealed class SharePointViewConfiguration
    {
        private String key;
        private String viewName;
        private String displayStyle;

        /// <summary>
        /// Key
        /// </summary>
        public String Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        /// <summary>
        /// Name of Display Style
        /// </summary>
        public String DisplayStyle
        {
            get
            {
                return displayStyle;
            }
            set
            {
                displayStyle = value;
            }
        }

        /// <summary>
        /// Name of Sharepoint List View
        /// </summary>
        public String ViewName
        {
            get { return viewName; }
            set { viewName = value; }
        }
    }

    /// <summary>
    /// Static Helper to rerolve SharePoint Configuration
    /// </summary>
    public sealed class SharepointConfigurationResolver
    {
        private static BrineRia.Common.Logging.ILog s_log =  BrineRia.Common.Logging.LogFactory.GetLogger(typeof(SharepointConfigurationResolver).FullName);

        /// <summary>
        /// Scope prefixes. The text after the prefix is the property key, so "site:listcfg" reads
        /// the property "listcfg".
        /// </summary>
        private const string farmPrefix = "farm:";
        private const string webappPrefix = "webapp:";
        private const string sitePrefix = "site:";
        private const string webPrefix = "web:";

        /// <summary>
        /// This tests wether a configSection is read internal from sharepoint or loaded using .Net Configuration
        /// </summary>
        /// <param name="configSection">.Net Configuration-Section</param>
        /// <returns>true if its an internal sharepoint Config</returns>
        public static bool IsInternal(string configSection)
        {
            // Uses a case-sensitive StartsWith for each prefix. A null name throws
            // NullReferenceException.
            return (configSection.StartsWith(sitePrefix) || configSection.StartsWith(webPrefix) || configSection.StartsWith(webappPrefix) || configSection.StartsWith(farmPrefix));
        }

        public static string GetConfigId(SPWeb web, string configSection)
        {
            string prefix = null;

            if (configSection.StartsWith(sitePrefix))
            {
                if (web == null)
                    return null;

                prefix = web.Site.Url;
            }
            else if (configSection.StartsWith(webPrefix))
            {
                if (web == null)
                    return null;

                prefix = web.Url;
            }
            else if (configSection.StartsWith(webappPrefix))
            {
                if (web == null)
                    return null;

                prefix = "__WEBAPPLICATION_" + web.Site.WebApplication.Id.ToString();
            }
            else if (configSection.StartsWith(farmPrefix))
            {
                prefix = "__FARM";
            }

            if (prefix != null)
                return prefix + "." + configSection;

            return configSection;
        }

        /// <summary>
        /// Works like the SPWeb overload, but with only a site known, web: names are also qualified
        /// by the site collection URL.
        /// </summary>
        public static string GetConfigId(SPSite site, string configSection)
        {
            string prefix = null;

            if (configSection.StartsWith(sitePrefix))
            {
                if (site == null)
                    return null;

                prefix = site.Url;
            }
            else if (configSection.StartsWith(webPrefix))
            {
                if (site == null)
                    return null;

                prefix = site.Url;
            }
            else if (configSection.StartsWith(webappPrefix))
            {
                if (site == null)
                    return null;

                prefix = "__WEBAPPLICATION_" + site.WebApplication.Id.ToString();
            }
            else if (configSection.StartsWith(farmPrefix))
            {
                prefix = "__FARM";
            }

            if (prefix != null)
                return prefix + "." + configSection;

            return configSection;
        }

        /// <summary>
        /// Only a web application is known, so site: and web: names return null. Every other name,
        /// including webapp: and farm:, is returned unchanged without a scope prefix.
        /// </summary>
        public static string GetConfigId(SPWebApplication webapp, string configSection)
        {
            string prefix = null;

            if (configSection.StartsWith(sitePrefix))
            {
                return prefix;
            }
            else if (configSection.StartsWith(webPrefix))
            {
                return prefix;
            }

            if (prefix != null)
                return prefix + "." + configSection;

            return configSection;
        }

        /// <summary>
        /// This retrieves internally stored sharepoint configuration
        /// </summary>
        /// <param name="configSection">.Net Configuration-Section</param>
        /// <returns>xml element containing the config</returns>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_140, "Uses Rootweb")]
        public static string Resolve(SPWeb web, string configSection)
        {
            string res = null;
            if (configSection.StartsWith(farmPrefix))
            {
                string cfgProp = configSection.Substring(farmPrefix.Length);
                // The value is cast to string, so a farm property of another type throws
                // InvalidCastException.
                res = (string)SPFarm.Local.Properties[cfgProp];
            }
            else if (configSection.StartsWith(webappPrefix))
            {
                if (web == null)
                    return null;

                string cfgProp = configSection.Substring(webappPrefix.Length);
                try
                {
                    res = (string)web.Site.WebApplication.Properties[cfgProp];
                }
                catch (System.Security.SecurityException)
                {
                    // non-admins do not have access to webapplictaion properties
                }
            }
            else if (configSection.StartsWith(sitePrefix))
            {
                if (web == null)
                    return null;

                string cfgProp = configSection.Substring(sitePrefix.Length);

                SPWeb rootWeb = null;
                
                SPSite site = web.Site;
                // Access-denied handling is switched off around the property read. The old value
                // is restored in finally, which also runs on the early return inside the try.
                Boolean catchAccessDenied = site.CatchAccessDeniedException;
                try
                {
                    site.CatchAccessDeniedException = false;
                    // site: properties live on the root web, and a web that already is the root
                    // web is read directly.
                    if (!web.IsRootWeb)
                    {
                        rootWeb = site.RootWeb;
                        res = rootWeb.Properties[cfgProp];
                    }
                    else
                    {
                        // ok, its already the root web... save some trips a round
                        res = web.Properties[cfgProp];
                    }

                    // After a SecurityException, res is still null, and control falls through to
                    // the final return.
                    return res;
                }
                catch (System.Security.SecurityException)
                {
                    // no access to the site properties
                }
                finally
                {
                    site.CatchAccessDeniedException = catchAccessDenied;
                }
            }
            else if (configSection.StartsWith(webPrefix))
            {
                string cfgProp = configSection.Substring(webPrefix.Length);
                // web: properties are read from the given web itself.
                res = web.Properties[cfgProp];
            }

            return res;
        }


        /// <summary>
        /// This retrieves internally stored sharepoint configuration
        /// </summary>
        /// <param name="configSection">.Net Configuration-Section</param>
        /// <returns>xml element containing the config</returns>
        public static XmlNode ResolveXml(SPWeb web, string configSection)
        {
            XmlNode res = null;

            // The stored string must be a complete XML document. Its root element is returned, and
            // parse errors are logged and give null.
            string cfgXml = Resolve(web, configSection);

            if (cfgXml != null)
            {
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format("Reading internal SharePoint Configuration '{0}'.", cfgXml));
                }

                try
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(cfgXml);
                    res = xmldoc.DocumentElement;
                }
                catch (Exception e)
                {
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Could not load SharePoint Configuration from Xml ({0}).", e.Message), e);
                    }
                }
            }

            return res;
        }
    }
}
