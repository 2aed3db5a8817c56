// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Base of the central administration selectors: a drop-down of choices whose value posts back;
    /// a changed choice raises ContextChange.
    /// </summary>
    public abstract partial class ContextSelector<T> : Control, IPostBackDataHandler where T : class
    {
        private string m_currentId;
        private bool m_changed;

        public event EventHandler ContextChange;

        /// <summary>
        /// The id of the current choice: the posted one, else the query string's, else the first choice's.
        /// </summary>
        public string CurrentId
        {
            get
            {
                if (m_currentId == null)
                {
                    string fromQuery = Page == null ? null : Page.Request.QueryString[QueryStringKey];
                    if (!string.IsNullOrEmpty(fromQuery))
                    {
                        m_currentId = fromQuery;
                    }
                    else
                    {
                        foreach (T item in GetItems())
                        {
                            m_currentId = GetId(item);
                            break;
                        }
                    }
                }
                return m_currentId ?? string.Empty;
            }
            set { m_currentId = value; }
        }

        /// <summary>
        /// The current choice, or null when there is none.
        /// </summary>
        public T CurrentItem
        {
            get
            {
                string id = CurrentId;
                foreach (T item in GetItems())
                {
                    if (string.Equals(GetId(item), id, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
                return null;
            }
        }

        protected abstract string QueryStringKey { get; }

        protected abstract IEnumerable<T> GetItems();

        protected abstract string GetId(T item);

        protected abstract string GetText(T item);

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page != null)
            {
                Page.RegisterRequiresPostBack(this);
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute("onchange", Page == null ? "" : Page.ClientScript.GetPostBackEventReference(this, ""));
            writer.RenderBeginTag(HtmlTextWriterTag.Select);
            string current = CurrentId;
            foreach (T item in GetItems())
            {
                string id = GetId(item);
                writer.AddAttribute(HtmlTextWriterAttribute.Value, id);
                if (string.Equals(id, current, StringComparison.OrdinalIgnoreCase))
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                }
                writer.RenderBeginTag(HtmlTextWriterTag.Option);
                writer.WriteEncodedText(GetText(item));
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string posted = postCollection[postDataKey];
            if (posted == null)
            {
                return false;
            }
            m_changed = !string.Equals(posted, CurrentId, StringComparison.OrdinalIgnoreCase);
            m_currentId = posted;
            return m_changed;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            if (ContextChange != null)
            {
                ContextChange(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Chooses a web application of the farm (id: the web application's GUID; query string "WebApplicationId").
    /// </summary>
    public partial class WebApplicationSelector : ContextSelector<SPWebApplication>
    {
        protected override string QueryStringKey
        {
            get { return "WebApplicationId"; }
        }

        protected override IEnumerable<SPWebApplication> GetItems()
        {
            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
            {
                yield return webApplication;
            }
        }

        protected override string GetId(SPWebApplication item)
        {
            return item.Id.ToString();
        }

        protected override string GetText(SPWebApplication item)
        {
            return item.Name;
        }
    }

    /// <summary>
    /// Chooses a site collection of the farm (id: the site's URL; query string "SiteUrl"). SharePoint's CurrentItem
    /// is an SPSiteAdministration; the stand-in gives the SPSite, which has the Url the code reads.
    /// </summary>
    public partial class SiteAdministrationSelector : ContextSelector<SPSite>
    {
        protected override string QueryStringKey
        {
            get { return "SiteUrl"; }
        }

        protected override IEnumerable<SPSite> GetItems()
        {
            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
            {
                foreach (SPSite site in webApplication.Sites)
                {
                    yield return site;
                }
            }
        }

        protected override string GetId(SPSite item)
        {
            return item.Url;
        }

        protected override string GetText(SPSite item)
        {
            return item.Url;
        }
    }
}
