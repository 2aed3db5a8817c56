// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Registers scripts with a page, as ASP.NET's ClientScriptManager does.
    /// </summary>
    public static partial class SPPageContentManager
    {
        public static void RegisterClientScriptInclude(Control control, Type type, string key, string url)
        {
            control.Page.ClientScript.RegisterClientScriptInclude(type, key, url);
        }

        public static void RegisterStartupScript(Control control, Type type, string key, string script)
        {
            control.Page.ClientScript.RegisterStartupScript(type, key, script, true);
        }
    }

    /// <summary>
    /// A style sheet for the current page: registered ones are written into the page's head as link elements.
    /// </summary>
    public partial class CssRegistration : Control
    {
        private static readonly object s_key = new object();
        private string m_name;

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Adds the style sheet to the page of the current request.
        /// </summary>
        public static void Register(string name)
        {
            HttpContext context = HttpContext.Current;
            Page page = context == null ? null : context.Handler as Page;
            if (page == null)
            {
                throw new InvalidOperationException("CssRegistration.Register needs a page request.");
            }
            if (context.Items[s_key + name] != null)
            {
                return;
            }
            context.Items[s_key + name] = name;
            CssRegistration registration = new CssRegistration();
            registration.Name = name;
            if (page.Header != null)
            {
                page.Header.Controls.Add(registration);
            }
            else
            {
                page.Controls.Add(registration);
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, m_name.StartsWith("/", StringComparison.Ordinal) ? m_name : "/_layouts/15/" + m_name);
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
        }
    }

    /// <summary>
    /// The minimal download strategy's page. The host serves every page whole, so no request is a delta
    /// rendering and every page is a start page.
    /// </summary>
    public partial class DeltaPage : Page
    {
        public static bool IsStartPage
        {
            get { return true; }
        }

        public static bool IsRenderingDelta(Page page)
        {
            return false;
        }
    }

    /// <summary>
    /// How a page renders: whole (Standard) or by minimal download.
    /// </summary>
    public enum PageRenderModeType
    {
        Standard = 0,
        MinimalDownload = 1
    }

    /// <summary>
    /// Asks that the page be rendered in a mode; it renders nothing itself.
    /// </summary>
    public partial class PageRenderMode : Control
    {
        private PageRenderModeType m_renderModeType = PageRenderModeType.Standard;

        public PageRenderModeType RenderModeType
        {
            get { return m_renderModeType; }
            set { m_renderModeType = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
        }
    }
}
