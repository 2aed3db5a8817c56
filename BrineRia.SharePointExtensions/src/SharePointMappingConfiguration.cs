/*
 * Reads list mapping configuration from a configuration section or an XML file into a table of
 * SharePointListConfiguration objects keyed by name, plus one default entry. The section handler
 * builds an instance from an optional parent section. LoadValuesFromConfigurationXml then either
 * parses inline <list> elements or loads an external document whose root must be <lists>. For
 * sources that are local files a CacheDependency is kept. GetMapping checks it under a lock and
 * rebuilds the table from the stored URI when the file has changed, before it answers. Named lists
 * start from whatever default entry was parsed before them.
 */
using System;
using System.Xml;
using BrineRia.Common.Utils;
using BrineRia.Common.Logging;
using System.Collections;
using System.Web.Caching;
using System.Web;

namespace BrineRia.SharePointExtensions {
    #region SharePointMappingConfigurationHandler
    /// <summary>
    /// Used for reading the XmlNode for the SharePointMappingConfigurationSchema
    /// </summary>
    public class SharePointMappingConfigurationHandler : System.Configuration.IConfigurationSectionHandler {

        static readonly ILog s_log = LogFactory.GetLogger(typeof(SharePointMappingConfigurationHandler));

        #region IConfigurationSectionHandler Members
        /// <summary>
        /// Copies the parent section's URI and mappings, then applies this node. Any exception is
        /// logged and swallowed. If construction fails the caller gets null; if loading fails it
        /// gets the partly filled instance.
        /// </summary>
        public virtual object Create(object parent, object context, XmlNode node) {
            SharePointMappingConfiguration result = null;
            try {
                result = new SharePointMappingConfiguration((SharePointMappingConfiguration)parent);
                result.LoadValuesFromConfigurationXml(node);
            }
            catch(Exception e) {
                s_log.Error(String.Format("Could not read MappingConfiguration ({0}).", e.Message), e);
            }
            return result;
        }
        #endregion
    }

    #endregion SharePointMappingConfigurationHandler

    #region SharePointMappingConfiguration
    /// <example>
    /// <ExtensionsConfiguration>
    ///     <Mappings uri="file://c:/Development/Tools/SPEx/Configuration/Configuration.xml">
    ///     </Mappings>
    /// </ExtensionsConfiguration>
    /// </example>
    public sealed class SharePointMappingConfiguration {

        static readonly ILog s_log = LogFactory.GetLogger(typeof(SharePointMappingConfiguration).FullName);

        #region Members
        /// <summary>
        /// Element and attribute names expected in the mapping XML: a &lt;lists&gt; root holding
        /// &lt;list&gt; children, each keyed by its name attribute.
        /// </summary>
        private const string listsElementName = "lists";
        private const string listElementName = "list";
        private const string listAttrName = "name";
        /// <summary>
        /// Maps a list name to its SharePointListConfiguration. GetMapping creates a new table
        /// whenever it detects a changed file.
        /// </summary>
        Hashtable m_mappings;
        /// <summary>
        /// Set only when the mapping was loaded from a local file URI; while it is null, changes
        /// are never detected.
        /// </summary>
        CacheDependency m_dependency;
        /// <summary>
        /// May contain a {0} placeholder, which is filled with the application directory when the
        /// mapping is loaded.
        /// </summary>
        string m_uri;
        SharePointListConfiguration m_defaultConfig;
        /// <summary>
        /// Serialises the change check, the reload and the lookup inside GetMapping.
        /// </summary>
        readonly object m_lock = new object();
        #endregion

        #region Properties
        string Uri {
            get {
                return m_uri;
            }
        }
        #endregion

        #region GetMapping

        /// <summary>
        /// Reloads first if the watched file changed. After that, an empty key returns the default
        /// list configuration and any other key returns its named entry, or null when the name is
        /// unknown.
        /// </summary>
        public SharePointListConfiguration GetMapping(string key) {
            SharePointListConfiguration result = null;
            lock(m_lock) {
            if(IsFileChanged()) {                
                m_mappings.Clear();
                m_mappings = new Hashtable();
                // The reload uses the stored URI with {0} replaced by the application directory.
                // When it succeeds for a file, LoadValuesFromUrl installs a fresh CacheDependency
                // to watch from then on.
                string appUri = string.Format(m_uri, BrineRia.Common.Utils.AppUtils.ApplicationDirectory);
                LoadValuesFromUrl(appUri);
            }
            if(key.Length == 0) {
                result = m_defaultConfig;                
            }
            else {
                if(m_mappings.ContainsKey(key)) {
                    result = (SharePointListConfiguration)m_mappings[key];
                }
            }
            }
            return result;
        }

        /// <summary>
        /// Returns null, not an empty array, when nothing is mapped. Key order follows the
        /// Hashtable. This method does not take m_lock.
        /// </summary>
        public string[] GetMappingNames() {
            if(m_mappings == null || m_mappings.Count == 0) {
                return null;
            }
            string[] names = new string[m_mappings.Count];
            int i = 0;
            foreach(object key in m_mappings.Keys) {
                names[i] = key as string;
                i = checked(i + 1);
            }
            return names;
        }
        #endregion
        #region Constructor

        /// <summary>
        /// With a parent, the URI and a shallow copy of its mapping table are taken; the default
        /// configuration and the file dependency are not inherited.
        /// </summary>
        internal SharePointMappingConfiguration(SharePointMappingConfiguration parent) {
            if(parent != null) {
                m_uri = parent.m_uri;
                m_mappings = (Hashtable)parent.m_mappings.Clone();
            }
            else {
                m_mappings = new Hashtable();
            }
        }
        #endregion

        #region LoadValues
        /// <summary>
        /// Loads values from Xml Node
        /// </summary>
        /// <param name="node"></param>
        internal void LoadValuesFromConfigurationXml(XmlNode node) {
            // A uri attribute sends loading to an external document; without it, the node's own
            // <list> children are parsed in place.
            XmlAttributeCollection atts = node.Attributes;
            
            if(node.Attributes["uri"] != null) {
                m_uri = node.Attributes["uri"].Value;
                if(m_uri != null) {
                    LoadValuesFromUrl(m_uri);
                }
            }
            else {
                if(node is XmlElement)
                    ParseConfigurationsElement(node as XmlElement);
            }
        }

        /// <summary>
        /// Loads the values from an Uri
        /// </summary>
        /// <param name="uri">Location of Configuration File</param>
        internal void LoadValuesFromUrl(string uri) {
            // Internal wss: paths go to the document reader unchanged and never get a file
            // dependency.
            bool isInternal = SharepointUriResolver.IsInternal(uri);
            try {               
                
                if(!isInternal) {
                    // convert application relative URIs, e.g. ~/...
                    if (uri.StartsWith("~")) {
                        uri = HttpContext.Current.Server.MapPath(uri);
                    } else { 
                        // For example, "{0}/Config/Mappings.xml" becomes the application directory
                        // followed by /Config/Mappings.xml.
                        uri = String.Format(uri, BrineRia.Common.Utils.AppUtils.ApplicationDirectory);
                    }
                }

                XmlDocument doc = XmlDocumentManager.ReadDocument(uri);
                ParseConfigurations(doc);
                // Only local files get a CacheDependency, which GetMapping polls through
                // IsFileChanged.
                if(!isInternal) {
                    Uri urlUri = new Uri(uri);
                    if(urlUri.IsFile)
                        m_dependency = new CacheDependency(urlUri.LocalPath);
                }
            }
            catch(Exception e) {
                // Failures are logged, not thrown, so the table keeps whatever entries were added
                // before the error.
                s_log.Warn(String.Format("Error in Parsing List Mapping '{0}'", uri), e);
            }
        }

        private void ParseConfigurations(XmlDocument doc) {
            if(doc != null) {
                ParseConfigurations(doc.DocumentElement);
            }
        }

        private void ParseConfigurations(XmlNode node) {
            // Documents whose root element is not <lists> are ignored without any message.
            if(node != null && node.Name == listsElementName) {
                XmlElement el = (XmlElement)node;
                ParseConfigurationsElement(el);
            }
        }

        /// <summary>
        /// Each &lt;list&gt; with a name attribute becomes a mapping seeded from the current
        /// default, and each &lt;list&gt; without one replaces the default. Order matters: a
        /// default only feeds the named lists that follow it, and when a name repeats, the last
        /// entry wins.
        /// </summary>
        private void ParseConfigurationsElement(XmlElement listElement) {
            XmlNodeList nl = listElement.SelectNodes(listElementName);
            foreach(XmlNode n in nl) {
                if(n is XmlElement) {
                    XmlElement listEl = (XmlElement)n;
                    if(listEl.HasAttribute(listAttrName)) {

                        string listname = listEl.GetAttribute(listAttrName);

                        SharePointListConfiguration listconfig = new SharePointListConfiguration(m_defaultConfig);
                        listconfig.LoadValuesFromConfigurationXml(n);

                        if(m_mappings.ContainsKey(listname))
                            // replace
                            m_mappings[listname] = listconfig;
                        else
                            // add a new
                            m_mappings.Add(listname, listconfig);
                    }
                    else {
                        m_defaultConfig = new SharePointListConfiguration();
                        m_defaultConfig.LoadValuesFromConfigurationXml(n);
                    }
                }
            }
        }

        #endregion

        #region GetValues
        /// <summary>
        /// Returns false when there is no dependency, as for inline or wss: sources.
        /// </summary>
        private bool IsFileChanged() {
            bool changed = false;
            if (m_dependency != null)
                changed = m_dependency.HasChanged;
            return changed;
        }
       #endregion

        /// <summary>
        /// Builds a standalone instance with no parent section and loads the node into it.
        /// </summary>
        public static SharePointMappingConfiguration CreateFromXml(XmlNode node) {
            SharePointMappingConfiguration result = new SharePointMappingConfiguration(null);
            result.LoadValuesFromConfigurationXml(node);
            return result;
        }
    }
    #endregion
}
