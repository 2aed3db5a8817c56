// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A site collection. The state lives in the web application; each SPSite opened by URL is a handle on it.
    /// </summary>
    public sealed partial class SPSite : IDisposable
    {
        private readonly SiteState m_state;
        private readonly string m_openPath;

        /// <summary>
        /// Opens the site collection that holds the URL; throws FileNotFoundException when there is none.
        /// </summary>
        public SPSite(string requestUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out uri))
            {
                throw new UriFormatException("Invalid URI: " + requestUrl);
            }
            SPWebApplication webApplication = SPWebApplication.Lookup(uri);
            SPSite site = webApplication == null ? null : webApplication.Sites.FindByPrefix(Uri.UnescapeDataString(uri.AbsolutePath));
            if (site == null)
            {
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found. Verify that you have typed the URL correctly. If the URL should be serving existing content, the system administrator may need to add a new request URL mapping to the intended application.");
            }
            m_state = site.m_state;
            m_openPath = Uri.UnescapeDataString(uri.AbsolutePath);
        }

        internal SPSite(SPWebApplication webApplication, string serverRelativeUrl)
        {
            m_state = new SiteState();
            m_state.WebApplication = webApplication;
            m_state.ServerRelativeUrl = serverRelativeUrl;
            m_state.Features = new SPFeatureCollection(this, SPFeatureScope.Site);
            m_state.RootWeb = new SPWeb(this, null, serverRelativeUrl);
            m_state.Webs.Add(m_state.RootWeb);
            m_openPath = serverRelativeUrl;
        }

        public Guid ID
        {
            get { return m_state.Id; }
        }

        /// <summary>
        /// Absolute URL of the site collection.
        /// </summary>
        public string Url
        {
            get { return m_state.WebApplication.Authority + (m_state.ServerRelativeUrl == "/" ? "" : m_state.ServerRelativeUrl); }
        }

        public string ServerRelativeUrl
        {
            get { return m_state.ServerRelativeUrl; }
        }

        public SPWebApplication WebApplication
        {
            get { return m_state.WebApplication; }
        }

        public SPWeb RootWeb
        {
            get { return m_state.RootWeb; }
        }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(m_state.Webs); }
        }

        public SPFeatureCollection Features
        {
            get { return m_state.Features; }
        }

        /// <summary>
        /// The web at the URL this site was opened with (the deepest web whose URL starts it).
        /// </summary>
        public SPWeb OpenWeb()
        {
            SPWeb best = m_state.RootWeb;
            foreach (SPWeb web in m_state.Webs)
            {
                string path = web.ServerRelativeUrl;
                bool matches = string.Equals(m_openPath.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                    || m_openPath.StartsWith(path.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
                if (matches && path.Length > best.ServerRelativeUrl.Length)
                {
                    best = web;
                }
            }
            return best;
        }

        /// <summary>
        /// Nothing to release: the state stays in the farm.
        /// </summary>
        public void Dispose()
        {
        }

        internal int NextPrincipalId()
        {
            m_state.LastPrincipalId++;
            return m_state.LastPrincipalId;
        }

        private sealed class SiteState
        {
            public readonly Guid Id = Guid.NewGuid();
            public readonly List<SPWeb> Webs = new List<SPWeb>();
            public SPWebApplication WebApplication;
            public string ServerRelativeUrl;
            public SPWeb RootWeb;
            public SPFeatureCollection Features;
            public int LastPrincipalId;
        }
    }

    /// <summary>
    /// A list of webs.
    /// </summary>
    public sealed partial class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly List<SPWeb> m_webs;

        internal SPWebCollection(List<SPWeb> webs)
        {
            m_webs = webs;
        }

        public int Count
        {
            get { return m_webs.Count; }
        }

        public SPWeb this[int index]
        {
            get { return m_webs[index]; }
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            return m_webs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
