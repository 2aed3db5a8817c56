/*
 * Site visitor that walks the site collections of the web application resolved from a URL. The URL
 * is taken from the options' Url or set through the Url property. BaseAllSiteVisitor does the
 * iteration; this class supplies only the web application and a name built from the URL's host.
 */
using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Visitors
{
    internal sealed class AllSitesSiteVisitor : BaseAllSiteVisitor
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(AllSitesSiteVisitor));

        internal AllSitesSiteVisitor()
            : base()
        {
        }

        public AllSitesSiteVisitor(AllSiteVisitorOptions options)
            : base(options)
        {
            if (options != null) m_url = options.Url;
        }

        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        protected override string Name
        {
            get
            {
                try
                {
                    Uri uri = new Uri(m_url);
                    // Name is "web_" plus the host passed through ConvertToSafeName. A null or
                    // malformed Url makes the Uri constructor throw, and the name is then null.
                    return string.Format("web_{0}", Common.Utils.IOUtility.ConvertToSafeName(uri.Host));
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        protected override SPWebApplication GetWebApplication()
        {
            return ContentDbSiteVisitor.GetWebApplication(Url);
        }

        private string m_url;
    }
}
