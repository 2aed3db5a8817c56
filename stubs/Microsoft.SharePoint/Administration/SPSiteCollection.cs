// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// The site collections of a web application.
    /// </summary>
    public sealed partial class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication m_webApplication;
        private readonly List<SPSite> m_sites = new List<SPSite>();

        internal SPSiteCollection(SPWebApplication webApplication)
        {
            m_webApplication = webApplication;
        }

        /// <summary>
        /// Creates a site collection at the URL (absolute or server-relative) from a web template such as STS#0.
        /// </summary>
        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate, string ownerLogin, string ownerName, string ownerEmail)
        {
            string path = PathOf(siteUrl);
            if (Find(path) != null)
            {
                throw new SPException("A site collection already exists at " + path + ".");
            }
            SPSite site = new SPSite(m_webApplication, path);
            m_sites.Add(site);
            site.RootWeb.Provision(title, description, nLCID, webTemplate, ownerLogin, ownerName, ownerEmail);
            return site;
        }

        public SPSite this[int index]
        {
            get { return m_sites[index]; }
        }

        /// <summary>
        /// The site collection at the URL; throws when there is none.
        /// </summary>
        public SPSite this[string url]
        {
            get
            {
                SPSite site = Find(PathOf(url));
                if (site == null)
                {
                    throw new ArgumentException("No site collection at " + url + ".", "url");
                }
                return site;
            }
        }

        public int Count
        {
            get { return m_sites.Count; }
        }

        /// <summary>
        /// The site collection whose path is the longest prefix of the server-relative path, or null.
        /// </summary>
        internal SPSite FindByPrefix(string serverRelativePath)
        {
            SPSite best = null;
            foreach (SPSite site in m_sites)
            {
                string sitePath = site.ServerRelativeUrl;
                bool matches = sitePath == "/"
                    || string.Equals(serverRelativePath.TrimEnd('/'), sitePath, StringComparison.OrdinalIgnoreCase)
                    || serverRelativePath.StartsWith(sitePath + "/", StringComparison.OrdinalIgnoreCase);
                if (matches && (best == null || sitePath.Length > best.ServerRelativeUrl.Length))
                {
                    best = site;
                }
            }
            return best;
        }

        /// <summary>
        /// The server-relative path of a site collection's URL (absolute or server-relative), without a trailing slash.
        /// </summary>
        private static string PathOf(string url)
        {
            Uri absolute;
            string path = Uri.TryCreate(url, UriKind.Absolute, out absolute) ? absolute.AbsolutePath : url;
            return "/" + path.Trim('/');
        }

        private SPSite Find(string path)
        {
            foreach (SPSite site in m_sites)
            {
                if (string.Equals(site.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase))
                {
                    return site;
                }
            }
            return null;
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return m_sites.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
