// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A long operation of a page: Begin writes the "please wait" HTML, End sends the browser on and ends the response.
    /// </summary>
    public sealed partial class SPLongOperation : IDisposable
    {
        private readonly Page m_page;
        private string m_leadingHtml;
        private string m_trailingHtml;
        private bool m_begun;

        public SPLongOperation(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }
            m_page = page;
        }

        public string LeadingHTML
        {
            get { return m_leadingHtml; }
            set { m_leadingHtml = value; }
        }

        public string TrailingHTML
        {
            get { return m_trailingHtml; }
            set { m_trailingHtml = value; }
        }

        public void Begin()
        {
            if (m_begun)
            {
                throw new InvalidOperationException("The long operation has begun already.");
            }
            m_begun = true;
            HttpResponse response = m_page.Response;
            response.Clear();
            response.Write("<html><body><div id=\"s4-simple-card-content\"><div>");
            response.Write(m_leadingHtml);
            response.Write("</div><div>");
            response.Write(m_trailingHtml);
            response.Write("</div></div>");
        }

        /// <summary>
        /// Sends the browser to the URL (under /_layouts/15/ with SPRedirectFlags.RelativeToLayoutsPage, as
        /// SPUtility.Redirect does; other URLs as given), adding the query string, then ends the response.
        /// </summary>
        public void End(string strUrl, SPRedirectFlags rgfRedirect, HttpContext context, string queryString)
        {
            string url = strUrl ?? "";
            if (!url.StartsWith("/", StringComparison.Ordinal) && url.IndexOf("://", StringComparison.Ordinal) < 0
                && ((rgfRedirect & SPRedirectFlags.RelativeToLayoutsPage) != 0))
            {
                SPWeb web = SPControl.GetContextWeb(context);
                url = web.ServerRelativeUrl.TrimEnd('/') + "/_layouts/15/" + url;
            }
            if (!string.IsNullOrEmpty(queryString))
            {
                url += (url.IndexOf('?') < 0 ? "?" : "&") + queryString;
            }
            HttpResponse response = context.Response;
            if (!m_begun)
            {
                response.Clear();
            }
            response.Write("<script type=\"text/javascript\">window.location.replace(" + HttpUtility.JavaScriptStringEncode(url, true) + ");</script></body></html>");
            response.End();
        }

        public void Dispose()
        {
        }
    }
}
