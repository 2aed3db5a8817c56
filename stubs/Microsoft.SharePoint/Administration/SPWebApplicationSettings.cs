// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Settings of a web application: limits, mail, managed paths, web.config modifications, zones and IIS settings,
    /// and its content database.
    /// </summary>
    public partial class SPWebApplication
    {
        private readonly Collection<string> m_blockedFileExtensions = new Collection<string>();
        private readonly Collection<SPWebConfigModification> m_webConfigModifications = new Collection<SPWebConfigModification>();
        private SPPrefixCollection m_prefixes;
        private SPAlternateUrlCollection m_alternateUrls;
        private Dictionary<SPUrlZone, SPIisSettings> m_iisSettings;
        private SPContentDatabaseCollection m_contentDatabases;
        private SPOutboundMailServiceInstance m_outboundMailServiceInstance;
        private string m_outboundMailSenderAddress;
        private string m_outboundMailReplyToAddress;
        private bool m_allowDesigner = true;
        private bool m_allowMasterPageEditing = true;
        private bool m_allowCreateDeclarativeWorkflow = true;
        private bool m_useClaimsAuthentication = true;
        private uint m_maxItemsPerThrottledOperation = 5000;
        private uint m_maxQueryLookupFields = 12;
        private int m_maximumFileSize = 250;

        public string DisplayName
        {
            get { return Name; }
        }

        /// <summary>
        /// True for the Central Administration web application (which this farm does not have).
        /// </summary>
        public bool IsAdministrationWebApplication
        {
            get { return this is SPAdministrationWebApplication; }
        }

        public bool AllowDesigner
        {
            get { return m_allowDesigner; }
            set { m_allowDesigner = value; }
        }

        public bool AllowMasterPageEditing
        {
            get { return m_allowMasterPageEditing; }
            set { m_allowMasterPageEditing = value; }
        }

        public bool AllowCreateDeclarativeWorkflow
        {
            get { return m_allowCreateDeclarativeWorkflow; }
            set { m_allowCreateDeclarativeWorkflow = value; }
        }

        public bool UseClaimsAuthentication
        {
            get { return m_useClaimsAuthentication; }
            set { m_useClaimsAuthentication = value; }
        }

        public uint MaxItemsPerThrottledOperation
        {
            get { return m_maxItemsPerThrottledOperation; }
            set { m_maxItemsPerThrottledOperation = value; }
        }

        public uint MaxQueryLookupFields
        {
            get { return m_maxQueryLookupFields; }
            set { m_maxQueryLookupFields = value; }
        }

        /// <summary>
        /// The largest file that may be uploaded, in MB.
        /// </summary>
        public int MaximumFileSize
        {
            get { return m_maximumFileSize; }
            set { m_maximumFileSize = value; }
        }

        public Collection<string> BlockedFileExtensions
        {
            get { return m_blockedFileExtensions; }
        }

        public Collection<SPWebConfigModification> WebConfigModifications
        {
            get { return m_webConfigModifications; }
        }

        public SPPrefixCollection Prefixes
        {
            get
            {
                if (m_prefixes == null)
                {
                    m_prefixes = new SPPrefixCollection();
                    m_prefixes.Insert("", SPPrefixType.ExplicitInclusion);
                    m_prefixes.Insert("sites", SPPrefixType.WildcardInclusion);
                }
                return m_prefixes;
            }
        }

        /// <summary>
        /// The URLs of the web application's zones: the URL it was made with is the Default zone's.
        /// </summary>
        public SPAlternateUrlCollection AlternateUrls
        {
            get
            {
                if (m_alternateUrls == null)
                {
                    m_alternateUrls = new SPAlternateUrlCollection();
                    m_alternateUrls.Add(new SPAlternateUrl(new Uri(Authority), SPUrlZone.Default));
                }
                return m_alternateUrls;
            }
        }

        public Uri GetResponseUri(SPUrlZone zone)
        {
            return AlternateUrls.GetResponseUrl(zone, true).Uri;
        }

        /// <summary>
        /// The IIS settings by zone: the Default zone's folder is the folder of the running web application
        /// (the host's web root), or the current folder outside one.
        /// </summary>
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings
        {
            get
            {
                if (m_iisSettings == null)
                {
                    string path = HttpRuntime.AppDomainAppPath ?? Directory.GetCurrentDirectory();
                    m_iisSettings = new Dictionary<SPUrlZone, SPIisSettings>();
                    m_iisSettings[SPUrlZone.Default] = new SPIisSettings(new DirectoryInfo(path));
                }
                return m_iisSettings;
            }
        }

        /// <summary>
        /// The zone's IIS settings, or the Default zone's when the zone has none.
        /// </summary>
        public SPIisSettings GetIisSettingsWithFallback(SPUrlZone zone)
        {
            SPIisSettings settings;
            if (IisSettings.TryGetValue(zone, out settings))
            {
                return settings;
            }
            return IisSettings[SPUrlZone.Default];
        }

        /// <summary>
        /// The content databases; the web application has one, holding all its site collections.
        /// </summary>
        public SPContentDatabaseCollection ContentDatabases
        {
            get
            {
                if (m_contentDatabases == null)
                {
                    m_contentDatabases = new SPContentDatabaseCollection();
                    m_contentDatabases.Add(new SPContentDatabase(this, "WSS_Content_" + Name.Replace(' ', '_')));
                }
                return m_contentDatabases;
            }
        }

        /// <summary>
        /// The SMTP server the web application sends mail through, or null when none is set.
        /// </summary>
        public SPOutboundMailServiceInstance OutboundMailServiceInstance
        {
            get { return m_outboundMailServiceInstance; }
        }

        public string OutboundMailSenderAddress
        {
            get { return m_outboundMailSenderAddress; }
        }

        public string OutboundMailReplyToAddress
        {
            get { return m_outboundMailReplyToAddress; }
        }

        /// <summary>
        /// Sets the outbound mail server and addresses (how SharePoint's administration sets them).
        /// </summary>
        public void UpdateMailSettings(string outgoingSmtpServer, string fromAddress, string replyToAddress, int codePage)
        {
            m_outboundMailServiceInstance = string.IsNullOrEmpty(outgoingSmtpServer) ? null : new SPOutboundMailServiceInstance(outgoingSmtpServer);
            m_outboundMailSenderAddress = fromAddress;
            m_outboundMailReplyToAddress = replyToAddress;
        }
    }

    /// <summary>
    /// A change to web.config that a web application keeps and SPWebService.ApplyWebConfigModifications applies.
    /// </summary>
    public sealed partial class SPWebConfigModification
    {
        public SPWebConfigModification()
        {
        }

        public SPWebConfigModification(string name, string xpath)
        {
            Name = name;
            Path = xpath;
        }

        /// <summary>
        /// The element (or attribute) the modification makes, as an XPath step relative to Path.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// XPath of the parent node.
        /// </summary>
        public string Path { get; set; }

        public string Owner { get; set; }

        public uint Sequence { get; set; }

        public SPWebConfigModificationType Type { get; set; }

        public string Value { get; set; }

        public enum SPWebConfigModificationType
        {
            EnsureChildNode = 0,
            EnsureAttribute = 1,
            EnsureSection = 2
        }
    }

    /// <summary>
    /// A managed path of a web application.
    /// </summary>
    public sealed partial class SPPrefix
    {
        private readonly string m_name;
        private readonly SPPrefixType m_prefixType;

        internal SPPrefix(string name, SPPrefixType prefixType)
        {
            m_name = name;
            m_prefixType = prefixType;
        }

        public string Name
        {
            get { return m_name; }
        }

        public SPPrefixType PrefixType
        {
            get { return m_prefixType; }
        }
    }

    /// <summary>
    /// The managed paths of a web application.
    /// </summary>
    public sealed partial class SPPrefixCollection : IEnumerable<SPPrefix>
    {
        private readonly List<SPPrefix> m_prefixes = new List<SPPrefix>();

        /// <summary>
        /// Adds the managed path (for a farm administrator); throws SPException when it is there already.
        /// </summary>
        public SPPrefix Add(string strPrefix, SPPrefixType type)
        {
            SPFarm.DemandAdministrator();
            return Insert(strPrefix, type);
        }

        internal SPPrefix Insert(string strPrefix, SPPrefixType type)
        {
            if (Contains(strPrefix))
            {
                throw new SPException("The prefix \"" + strPrefix + "\" is already in use.");
            }
            SPPrefix prefix = new SPPrefix(strPrefix, type);
            m_prefixes.Add(prefix);
            return prefix;
        }

        public bool Contains(string strPrefix)
        {
            return m_prefixes.Exists(p => string.Equals(p.Name, strPrefix, StringComparison.OrdinalIgnoreCase));
        }

        public void Delete(string strPrefix)
        {
            m_prefixes.RemoveAll(p => string.Equals(p.Name, strPrefix, StringComparison.OrdinalIgnoreCase));
        }

        public int Count
        {
            get { return m_prefixes.Count; }
        }

        public IEnumerator<SPPrefix> GetEnumerator()
        {
            return m_prefixes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPPrefixType
    {
        WildcardInclusion = 0,
        ExplicitInclusion = 1
    }

    /// <summary>
    /// A URL a web application answers at, in a zone.
    /// </summary>
    public sealed partial class SPAlternateUrl
    {
        private readonly Uri m_uri;
        private readonly SPUrlZone m_zone;

        public SPAlternateUrl(Uri uri, SPUrlZone zone)
        {
            m_uri = uri;
            m_zone = zone;
        }

        public Uri Uri
        {
            get { return m_uri; }
        }

        public string IncomingUrl
        {
            get { return m_uri.GetLeftPart(UriPartial.Authority); }
        }

        public SPUrlZone UrlZone
        {
            get { return m_zone; }
        }

        /// <summary>
        /// The URL of the current HTTP request.
        /// </summary>
        public static Uri ContextUri
        {
            get
            {
                HttpContext http = HttpContext.Current;
                return http == null ? null : http.Request.Url;
            }
        }
    }

    /// <summary>
    /// The zone URLs of a web application.
    /// </summary>
    public sealed partial class SPAlternateUrlCollection : IEnumerable<SPAlternateUrl>
    {
        private readonly List<SPAlternateUrl> m_urls = new List<SPAlternateUrl>();

        public void Add(SPAlternateUrl url)
        {
            m_urls.Add(url);
        }

        public SPAlternateUrl GetResponseUrl(SPUrlZone urlZone)
        {
            return GetResponseUrl(urlZone, false);
        }

        /// <summary>
        /// The URL of the zone; with fallback the Default zone's when the zone has none, else null.
        /// </summary>
        public SPAlternateUrl GetResponseUrl(SPUrlZone urlZone, bool fallbackToDefault)
        {
            SPAlternateUrl url = m_urls.Find(u => u.UrlZone == urlZone);
            if (url == null && fallbackToDefault)
            {
                url = m_urls.Find(u => u.UrlZone == SPUrlZone.Default);
            }
            return url;
        }

        public int Count
        {
            get { return m_urls.Count; }
        }

        public IEnumerator<SPAlternateUrl> GetEnumerator()
        {
            return m_urls.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPUrlZone
    {
        Default = 0,
        Intranet = 1,
        Internet = 2,
        Custom = 3,
        Extranet = 4
    }

    /// <summary>
    /// The IIS site of a web application in a zone: its folder and whether anonymous access is allowed.
    /// </summary>
    public sealed partial class SPIisSettings
    {
        private readonly DirectoryInfo m_path;

        internal SPIisSettings(DirectoryInfo path)
        {
            m_path = path;
        }

        public DirectoryInfo Path
        {
            get { return m_path; }
        }

        public bool AllowAnonymous { get; set; }
    }

    /// <summary>
    /// A content database: the site collections of its web application, and their timer work items.
    /// </summary>
    public sealed partial class SPContentDatabase
    {
        private readonly SPWebApplication m_webApplication;
        private readonly Guid m_id = Guid.NewGuid();
        private readonly string m_name;
        private readonly List<SPWorkItem> m_workItems = new List<SPWorkItem>();

        internal SPContentDatabase(SPWebApplication webApplication, string name)
        {
            m_webApplication = webApplication;
            m_name = name;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
        }

        public bool IsReadOnly { get; set; }

        public SPWebApplication WebApplication
        {
            get { return m_webApplication; }
        }

        public SPSiteCollection Sites
        {
            get { return m_webApplication.Sites; }
        }

        internal List<SPWorkItem> WorkItems
        {
            get { return m_workItems; }
        }
    }

    /// <summary>
    /// The content databases of a web application.
    /// </summary>
    public sealed partial class SPContentDatabaseCollection : IEnumerable<SPContentDatabase>
    {
        private readonly List<SPContentDatabase> m_databases = new List<SPContentDatabase>();

        internal void Add(SPContentDatabase database)
        {
            m_databases.Add(database);
        }

        /// <summary>
        /// The database with the id, or null.
        /// </summary>
        public SPContentDatabase this[Guid id]
        {
            get { return m_databases.Find(d => d.Id == id); }
        }

        public SPContentDatabase this[int index]
        {
            get { return m_databases[index]; }
        }

        public int Count
        {
            get { return m_databases.Count; }
        }

        public IEnumerator<SPContentDatabase> GetEnumerator()
        {
            return m_databases.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The SMTP server a web application sends mail through.
    /// </summary>
    public sealed partial class SPOutboundMailServiceInstance
    {
        private readonly SPServer m_server;

        internal SPOutboundMailServiceInstance(string serverAddress)
        {
            m_server = new SPServer(serverAddress);
        }

        public SPServer Server
        {
            get { return m_server; }
        }
    }

    /// <summary>
    /// SharePoint 2003's global administration object: opens virtual servers (web applications) by URL.
    /// </summary>
    public sealed partial class SPGlobalAdmin : IDisposable
    {
        public SPVirtualServer OpenVirtualServer(Uri uri)
        {
            SPWebApplication webApplication = SPWebApplication.Lookup(uri);
            if (webApplication == null)
            {
                throw new SPException("The virtual server that is referenced here is not in the config database.");
            }
            return new SPVirtualServer(webApplication);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// SharePoint 2003's name for a web application.
    /// </summary>
    public sealed partial class SPVirtualServer
    {
        private readonly SPWebApplication m_webApplication;

        internal SPVirtualServer(SPWebApplication webApplication)
        {
            m_webApplication = webApplication;
        }

        public Uri Url
        {
            get { return new Uri(m_webApplication.Authority + "/"); }
        }
    }
}
