// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// A web application: its site collections, properties, features and timer jobs.
    /// </summary>
    public partial class SPWebApplication
    {
        private readonly SPWebService m_webService;
        private readonly Guid m_id = Guid.NewGuid();
        private readonly string m_name;
        private readonly Uri m_url;
        private readonly Hashtable m_properties = new Hashtable();
        private readonly SPSiteCollection m_sites;
        private readonly SPFeatureCollection m_features;
        private readonly SPJobDefinitionCollection m_jobDefinitions = new SPJobDefinitionCollection();

        internal SPWebApplication(SPWebService webService, string name, Uri url)
        {
            m_webService = webService;
            m_name = name;
            m_url = url;
            m_sites = new SPSiteCollection(this);
            m_features = new SPFeatureCollection(this, SPFeatureScope.WebApplication);
        }

        /// <summary>
        /// Finds the web application that serves the URL, or null.
        /// </summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            SPWebService service = SPWebService.ContentService;
            if (service == null)
            {
                return null;
            }
            foreach (SPWebApplication webApplication in service.WebApplications)
            {
                if (string.Equals(webApplication.Authority, requestUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                {
                    return webApplication;
                }
            }
            return null;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
        }

        public SPFarm Farm
        {
            get { return m_webService.Farm; }
        }

        public SPWebService WebService
        {
            get { return m_webService; }
        }

        public Hashtable Properties
        {
            get { return m_properties; }
        }

        public SPSiteCollection Sites
        {
            get { return m_sites; }
        }

        public SPFeatureCollection Features
        {
            get { return m_features; }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return m_jobDefinitions; }
        }

        /// <summary>
        /// The web application is kept in memory, so what was set stays; Update refuses a user who is not a farm administrator.
        /// </summary>
        public void Update()
        {
            SPFarm.DemandAdministrator();
        }

        /// <summary>
        /// Scheme, host and port of the web application, without a trailing slash.
        /// </summary>
        internal string Authority
        {
            get { return m_url.GetLeftPart(UriPartial.Authority); }
        }
    }

    /// <summary>
    /// The web applications of the content service.
    /// </summary>
    public sealed partial class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        private readonly SPWebService m_webService;
        private readonly List<SPWebApplication> m_items = new List<SPWebApplication>();

        internal SPWebApplicationCollection(SPWebService webService)
        {
            m_webService = webService;
        }

        /// <summary>
        /// Creates a web application answering at the URL's scheme, host and port.
        /// Not SharePoint's API (SharePoint uses SPWebApplicationBuilder): the host's way of making one.
        /// </summary>
        public SPWebApplication Add(string name, Uri url)
        {
            SPWebApplication webApplication = new SPWebApplication(m_webService, name, url);
            m_items.Add(webApplication);
            return webApplication;
        }

        public SPWebApplication this[Guid id]
        {
            get { return m_items.Find(delegate(SPWebApplication w) { return w.Id == id; }); }
        }

        public SPWebApplication this[string name]
        {
            get
            {
                foreach (SPWebApplication webApplication in m_items)
                {
                    if (webApplication.Name == name)
                    {
                        return webApplication;
                    }
                }
                return null;
            }
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public IEnumerator<SPWebApplication> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
