// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The web's navigation and the web parts of its pages (area UI).
    /// </summary>
    public sealed partial class SPWeb
    {
        private readonly Dictionary<string, WebPartPageState> m_webPartPages = new Dictionary<string, WebPartPageState>(StringComparer.OrdinalIgnoreCase);
        private SPNavigation m_navigation;

        public SPNavigation Navigation
        {
            get
            {
                if (m_navigation == null)
                {
                    m_navigation = new SPNavigation(this);
                }
                return m_navigation;
            }
        }

        /// <summary>
        /// The web part manager of the page at the URL (absolute, server-relative or relative to this web).
        /// </summary>
        public SPLimitedWebPartManager GetLimitedWebPartManager(string strUrl, PersonalizationScope scope)
        {
            if (string.IsNullOrEmpty(strUrl))
            {
                throw new ArgumentNullException("strUrl");
            }
            string url = strUrl;
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                url = Uri.UnescapeDataString(absolute.AbsolutePath);
            }
            else if (!url.StartsWith("/", StringComparison.Ordinal))
            {
                url = ServerRelativeUrl.TrimEnd('/') + "/" + url;
            }
            WebPartPageState page;
            if (!m_webPartPages.TryGetValue(url, out page))
            {
                page = new WebPartPageState();
                m_webPartPages.Add(url, page);
            }
            return new SPLimitedWebPartManager(this, page, scope);
        }
    }
}
