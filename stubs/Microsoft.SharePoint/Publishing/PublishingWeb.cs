// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
// (Microsoft.SharePoint.Publishing.dll's types live in this one stand-in assembly.)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>
    /// A web with the publishing feature: its pages live in the Pages library.
    /// </summary>
    public sealed partial class PublishingWeb
    {
        private const string ActivatedKey = "__PublishingFeatureActivated";
        private const string PagesListKey = "__PagesListId";
        private readonly SPWeb m_web;

        private PublishingWeb(SPWeb web)
        {
            m_web = web;
        }

        public SPWeb Web
        {
            get { return m_web; }
        }

        /// <summary>
        /// Whether the publishing feature marked the web (property "__PublishingFeatureActivated" is "True").
        /// </summary>
        public static bool IsPublishingWeb(SPWeb web)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }
            object value = web.AllProperties[ActivatedKey];
            return value != null && string.Equals(value.ToString(), "True", StringComparison.OrdinalIgnoreCase);
        }

        public static PublishingWeb GetPublishingWeb(SPWeb web)
        {
            if (!IsPublishingWeb(web))
            {
                throw new ArgumentException("The web " + web.Url + " is not a publishing web.", "web");
            }
            return new PublishingWeb(web);
        }

        /// <summary>
        /// The Pages library: the list named by "__PagesListId", else the list at "Pages".
        /// </summary>
        public SPList PagesList
        {
            get
            {
                object id = m_web.AllProperties[PagesListKey];
                Guid listId;
                if (id != null && Guid.TryParse(id.ToString(), out listId))
                {
                    foreach (SPList list in m_web.Lists)
                    {
                        if (list.ID == listId)
                        {
                            return list;
                        }
                    }
                }
                foreach (SPList list in m_web.Lists)
                {
                    if (list.RootFolder.Name == "Pages")
                    {
                        return list;
                    }
                }
                throw new SPException("The publishing web " + m_web.Url + " has no Pages library.");
            }
        }

        public PublishingPageCollection GetPublishingPages()
        {
            return new PublishingPageCollection(this);
        }
    }

    /// <summary>
    /// The pages of a publishing web: the .aspx files of its Pages library.
    /// </summary>
    public sealed partial class PublishingPageCollection : IEnumerable<PublishingPage>
    {
        private readonly PublishingWeb m_web;

        internal PublishingPageCollection(PublishingWeb web)
        {
            m_web = web;
        }

        /// <summary>
        /// Adds a page on the layout: a file whose markup redirects to the layout, of the Pages library's Page content type,
        /// with the layout in PublishingPageLayout.
        /// </summary>
        public PublishingPage Add(string name, PageLayout layout)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            if (layout == null)
            {
                throw new ArgumentNullException("layout");
            }
            if (!name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
            {
                name += ".aspx";
            }
            string markup = "<%@ Page Inherits=\"Microsoft.SharePoint.Publishing.TemplateRedirectionPage,Microsoft.SharePoint.Publishing,Version=15.0.0.0,Culture=neutral,PublicKeyToken=71e9bce111e9429c\" %>"
                + " <%@ Reference VirtualPath=\"~TemplatePageUrl\" %> <%@ Reference VirtualPath=\"~masterurl/custom.master\" %>";
            SPFile file = m_web.PagesList.RootFolder.Files.Add(name, Encoding.UTF8.GetBytes(markup));
            SPListItem item = file.Item;
            // The content type is the Pages library's best match for the Page id, and it is set
            // only when that match descends from the Page id. Otherwise the item keeps the content
            // type its file was given. This stub never uses the layout for this, unlike
            // SharePoint, which gives a new page the content type associated with its page layout.
            SPContentTypeId page = m_web.PagesList.ContentTypes.BestMatch(PublishingFeatureHandler.PageId);
            if (page.IsChildOf(PublishingFeatureHandler.PageId))
            {
                item["ContentTypeId"] = page.ToString();
            }
            item["PublishingPageLayout"] = layout.ServerRelativeUrl + ", " + layout.Title;
            // The item is saved at once and the page comes back with no checkout, unlike
            // SharePoint, whose Add returns the new page checked out for the caller to check in.
            item.Update();
            return new PublishingPage(item);
        }

        public IEnumerator<PublishingPage> GetEnumerator()
        {
            List<PublishingPage> pages = new List<PublishingPage>();
            foreach (SPListItem item in m_web.PagesList.Items)
            {
                if (item.File != null && item.File.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                {
                    pages.Add(new PublishingPage(item));
                }
            }
            return pages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A page of the Pages library.
    /// </summary>
    public sealed partial class PublishingPage
    {
        private readonly SPListItem m_item;

        internal PublishingPage(SPListItem item)
        {
            m_item = item;
        }

        public SPListItem ListItem
        {
            get { return m_item; }
        }

        public string Name
        {
            get { return m_item.File.Name; }
        }

        public string Url
        {
            get { return m_item.File.Url; }
        }

        public string Title
        {
            get { return (string)m_item["Title"]; }
            set { m_item["Title"] = value; }
        }

        /// <summary>
        /// Keeps the page's item.
        /// </summary>
        public void Update()
        {
            m_item.Update();
        }
    }

    /// <summary>
    /// A site collection with publishing: its page layouts are the .aspx files of the master page gallery.
    /// </summary>
    public sealed partial class PublishingSite
    {
        private readonly SPSite m_site;

        public PublishingSite(SPSite site)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }
            m_site = site;
        }

        public SPSite Site
        {
            get { return m_site; }
        }

        public PageLayoutCollection PageLayouts
        {
            get
            {
                List<PageLayout> layouts = new List<PageLayout>();
                foreach (SPList list in m_site.RootWeb.Lists)
                {
                    if (list.BaseTemplate != SPListTemplateType.MasterPageCatalog)
                    {
                        continue;
                    }
                    foreach (SPListItem item in list.Items)
                    {
                        if (item.File != null && item.File.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                        {
                            layouts.Add(new PageLayout(item));
                        }
                    }
                }
                return new PageLayoutCollection(m_site, layouts);
            }
        }
    }

    /// <summary>
    /// The page layouts of a site collection.
    /// </summary>
    public sealed partial class PageLayoutCollection : IEnumerable<PageLayout>
    {
        private readonly SPSite m_site;
        private readonly List<PageLayout> m_layouts;

        internal PageLayoutCollection(SPSite site, List<PageLayout> layouts)
        {
            m_site = site;
            m_layouts = layouts;
        }

        public int Count
        {
            get { return m_layouts.Count; }
        }

        public PageLayout this[int index]
        {
            get { return m_layouts[index]; }
        }

        /// <summary>
        /// The layout at the URL (absolute or server-relative); throws ArgumentException when there is none.
        /// </summary>
        public PageLayout this[string url]
        {
            get
            {
                string path = url ?? "";
                Uri absolute;
                if (Uri.TryCreate(path, UriKind.Absolute, out absolute))
                {
                    path = Uri.UnescapeDataString(absolute.AbsolutePath);
                }
                foreach (PageLayout layout in m_layouts)
                {
                    if (string.Equals(layout.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return layout;
                    }
                }
                throw new ArgumentException("No page layout at " + url + " in " + m_site.Url + ".", "url");
            }
        }

        public IEnumerator<PageLayout> GetEnumerator()
        {
            return m_layouts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A page layout: an .aspx file of the master page gallery.
    /// </summary>
    public sealed partial class PageLayout
    {
        private readonly SPListItem m_item;

        internal PageLayout(SPListItem item)
        {
            m_item = item;
        }

        public SPListItem ListItem
        {
            get { return m_item; }
        }

        public string Name
        {
            get { return m_item.File.Name; }
        }

        public string ServerRelativeUrl
        {
            get { return m_item.File.ServerRelativeUrl; }
        }

        public string Title
        {
            get { return (string)m_item["Title"] ?? m_item.File.Name; }
        }
    }
}
