// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Web;
using Microsoft.SharePoint.WebControls;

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
        private HttpRequest m_request;
        private SPFormContext m_formContext;

        private SPContext(SPSite site)
        {
            m_site = site;
            m_web = site.OpenWeb();
        }

        public static SPContext Current
        {
            get { return GetContext(HttpContext.Current); }
        }

        public SPSite Site
        {
            get { return m_site; }
        }

        public SPWeb Web
        {
            get { return m_web; }
        }

        /// <summary>
        /// The context of the request of the HTTP context; null outside a request.
        /// </summary>
        public static SPContext GetContext(HttpContext context)
        {
            if (context == null)
            {
                return null;
            }
            SPContext current = context.Items[s_itemKey] as SPContext;
            if (current == null)
            {
                current = new SPContext(new SPSite(new Uri(context.Request.Url, context.Request.RawUrl).ToString()));
                current.m_request = context.Request;
                context.Items[s_itemKey] = current;
            }
            return current;
        }

        /// <summary>
        /// A context for the web, outside a request (no list or item).
        /// </summary>
        public static SPContext GetContext(SPWeb web)
        {
            return new SPContext(web);
        }

        /// <summary>
        /// A context for the list item of the web; itemId 0 for the list alone.
        /// </summary>
        public static SPContext GetContext(HttpContext context, int itemId, Guid listId, SPWeb web)
        {
            SPContext result = new SPContext(web);
            result.m_request = context == null ? null : context.Request;
            result.m_listId = listId;
            result.m_itemId = itemId;
            return result;
        }

        private Guid m_listId;

        private int m_itemId;

        private SPContext(SPWeb web)
        {
            m_site = web.Site;
            m_web = web;
        }

        /// <summary>
        /// The id of the list the request names by its "List" query-string value; Guid.Empty when none.
        /// </summary>
        public Guid ListId
        {
            get
            {
                if (m_listId != Guid.Empty)
                {
                    return m_listId;
                }
                string list = m_request == null ? null : m_request.QueryString["List"];
                Guid id;
                return list != null && Guid.TryParse(list, out id) ? id : Guid.Empty;
            }
        }

        /// <summary>
        /// The list the request names; null when it names none.
        /// </summary>
        public SPList List
        {
            get { return ListId == Guid.Empty ? null : m_web.Lists[ListId]; }
        }

        /// <summary>
        /// The item id of the "ID" query-string value; 0 when none.
        /// </summary>
        public int ItemId
        {
            get
            {
                if (m_itemId != 0)
                {
                    return m_itemId;
                }
                string id = m_request == null ? null : m_request.QueryString["ID"];
                int value;
                return id != null && int.TryParse(id, out value) ? value : 0;
            }
        }

        /// <summary>
        /// The item of the list that the request names; null when it names none.
        /// </summary>
        public SPListItem ListItem
        {
            get { return List == null || ItemId == 0 ? null : List.GetItemById(ItemId); }
        }

        public SPItem Item
        {
            get { return m_isItemIdSet ? m_item : ListItem; }
        }

        /// <summary>
        /// The form mode of the request: "ControlMode" query-string value (Display, Edit, New), else Display.
        /// </summary>
        public SPFormContext FormContext
        {
            get
            {
                if (m_formContext == null)
                {
                    m_formContext = new SPFormContext();
                    string mode = m_request == null ? null : m_request.QueryString["ControlMode"];
                    SPControlMode parsed;
                    if (mode != null && Enum.TryParse(mode, true, out parsed))
                    {
                        m_formContext.FormMode = parsed;
                    }
                }
                return m_formContext;
            }
        }
    }

    /// <summary>
    /// The form mode of the current request.
    /// </summary>
    public sealed partial class SPFormContext
    {
        private SPControlMode m_formMode = SPControlMode.Display;

        public SPControlMode FormMode
        {
            get { return m_formMode; }
            set { m_formMode = value; }
        }
    }
}
