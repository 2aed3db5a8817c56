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
        /// The web with the id; throws FileNotFoundException when the site has none.
        /// </summary>
        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb web = m_state.Webs.Find(delegate(SPWeb w) { return w.ID == gWebId; });
            if (web == null)
            {
                throw new System.IO.FileNotFoundException("There is no Web with the ID " + gWebId + ".");
            }
            return web;
        }

        /// <summary>
        /// The web at the URL (server relative, or relative to the site); throws FileNotFoundException when the site has none.
        /// </summary>
        public SPWeb OpenWeb(string strUrl)
        {
            string path = strUrl.StartsWith("/") ? strUrl : ServerRelativeUrl.TrimEnd('/') + "/" + strUrl;
            SPWeb web = m_state.Webs.Find(delegate(SPWeb w) { return string.Equals(w.ServerRelativeUrl.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase); });
            if (web == null)
            {
                throw new System.IO.FileNotFoundException("There is no Web named \"" + path + "\".");
            }
            return web;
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
    /// A list of webs; the sub webs of a web can be added to.
    /// </summary>
    public sealed partial class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly List<SPWeb> m_webs;
        private readonly SPWeb m_parent;

        internal SPWebCollection(List<SPWeb> webs)
        {
            m_webs = webs;
        }

        internal SPWebCollection(List<SPWeb> webs, SPWeb parent)
        {
            m_webs = webs;
            m_parent = parent;
        }

        public int Count
        {
            get { return m_webs.Count; }
        }

        public SPWeb this[int index]
        {
            get { return m_webs[index]; }
        }

        /// <summary>
        /// The web with the id; throws ArgumentException when there is none.
        /// </summary>
        public SPWeb this[Guid id]
        {
            get
            {
                SPWeb web = m_webs.Find(delegate(SPWeb w) { return w.ID == id; });
                if (web == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return web;
            }
        }

        /// <summary>
        /// The web with the name (sub webs) or the site-relative URL (all webs); a web that is not there
        /// has Exists false, as SharePoint gives it.
        /// </summary>
        public SPWeb this[string strName]
        {
            get
            {
                string name = strName.Trim('/');
                foreach (SPWeb web in m_webs)
                {
                    string relative = web.ServerRelativeUrl.Substring(web.Site.ServerRelativeUrl.TrimEnd('/').Length).Trim('/');
                    if (string.Equals(web.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(relative, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return web;
                    }
                }
                throw new ArgumentException("There is no Web named \"" + strName + "\".");
            }
        }

        public string[] Names
        {
            get
            {
                List<string> names = new List<string>();
                foreach (SPWeb web in m_webs)
                {
                    names.Add(web.Name);
                }
                return names.ToArray();
            }
        }

        public SPWeb Add(string strWebUrl)
        {
            return Add(strWebUrl, "", "", m_parent.Language, (string)null, false, false);
        }

        /// <summary>
        /// Adds a sub web with the template ("STS#0", ...; null leaves it to ApplyWebTemplate);
        /// throws SPException when a web is at the URL and useExisting is false.
        /// </summary>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool useExisting)
        {
            if (m_parent == null)
            {
                throw new SPException("Webs can only be added below a web.");
            }
            string name = strWebUrl.Trim('/');
            string url = m_parent.ServerRelativeUrl.TrimEnd('/') + "/" + name;
            foreach (SPWeb existing in m_parent.Site.AllWebs)
            {
                if (string.Equals(existing.ServerRelativeUrl, url, StringComparison.OrdinalIgnoreCase))
                {
                    if (useExisting)
                    {
                        return existing;
                    }
                    throw new SPException("The Web site address \"" + url + "\" is already in use.");
                }
            }
            SPWeb web = m_parent.Site.AddWeb(m_parent, url);
            if (strWebTemplate == null)
            {
                web.Provision(strTitle, strDescription, nLCID, "STS#1", null, null, null);
                web.MarkUnprovisioned();
            }
            else
            {
                web.Provision(strTitle, strDescription, nLCID, strWebTemplate, null, null, null);
            }
            if (useUniquePermissions)
            {
                web.BreakRoleInheritance(true);
            }
            return web;
        }

        public void Delete(string strWebUrl)
        {
            this[strWebUrl].Delete();
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            return new List<SPWeb>(m_webs).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
