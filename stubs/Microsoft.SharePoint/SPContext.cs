// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The site and web of the current HTTP request, found by the request's URL; null outside a request.
    /// </summary>
    public sealed partial class SPContext
    {
        private static readonly object s_itemKey = new object();
        private readonly SPSite m_site;
        private readonly SPWeb m_web;

        private SPContext(SPSite site)
        {
            m_site = site;
            m_web = site.OpenWeb();
        }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                {
                    return null;
                }
                SPContext context = http.Items[s_itemKey] as SPContext;
                if (context == null)
                {
                    context = new SPContext(new SPSite(http.Request.Url.ToString()));
                    http.Items[s_itemKey] = context;
                }
                return context;
            }
        }

        public SPSite Site
        {
            get { return m_site; }
        }

        public SPWeb Web
        {
            get { return m_web; }
        }
    }
}
