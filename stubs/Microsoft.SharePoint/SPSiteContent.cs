// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The site's webs, audit settings, list templates and URLs.
    /// </summary>
    public partial class SPSite
    {
        private bool m_allowUnsafeUpdates;

        /// <summary>
        /// Opens the site collection with the id; throws FileNotFoundException when no web application has it.
        /// </summary>
        public SPSite(Guid id)
            : this(FindUrl(id))
        {
        }

        public SPSite(Guid id, SPUserToken userToken)
            : this(FindUrl(id), userToken)
        {
        }

        public bool AllowUnsafeUpdates
        {
            get { return m_allowUnsafeUpdates; }
            set { m_allowUnsafeUpdates = value; }
        }

        /// <summary>
        /// 15: the stand-in is SharePoint 2013.
        /// </summary>
        public int CompatibilityLevel
        {
            get { return 15; }
        }

        public bool UIVersionConfigurationEnabled { get; set; }

        public SPAudit Audit
        {
            get { return RootWeb.SiteAudit; }
        }

        public string PortalName
        {
            get { return RootWeb.SitePortalName; }
            set { RootWeb.SitePortalName = value; }
        }

        public string PortalUrl
        {
            get { return RootWeb.SitePortalUrl; }
            set { RootWeb.SitePortalUrl = value; }
        }

        /// <summary>
        /// The absolute URL of a server-relative URL on the site's web application.
        /// </summary>
        public string MakeFullUrl(string strUrl)
        {
            if (strUrl.Contains("://"))
            {
                return strUrl;
            }
            return WebApplication.Authority + (strUrl.StartsWith("/") ? strUrl : "/" + strUrl);
        }

        /// <summary>
        /// The custom list templates of the web: the .stp files in the List Template Gallery.
        /// </summary>
        public SPListTemplateCollection GetCustomListTemplates(SPWeb web)
        {
            SPListTemplateCollection templates = new SPListTemplateCollection();
            foreach (SPListItem item in RootWeb.GetCatalog(SPListTemplateType.ListTemplateCatalog).Items)
            {
                string name = item.Name ?? "";
                templates.Add(new SPListTemplate(name.EndsWith(".stp", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name, name, SPListTemplateType.GenericList, true));
            }
            return templates;
        }

        /// <summary>
        /// True when a site collection stands at the URL.
        /// </summary>
        public static bool Exists(Uri url)
        {
            SPWebApplication webApplication = SPWebApplication.Lookup(url);
            string path = Uri.UnescapeDataString(url.AbsolutePath).TrimEnd('/');
            SPSite site = webApplication == null ? null : webApplication.Sites.FindByPrefix(path);
            return site != null && string.Equals(site.ServerRelativeUrl.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase);
        }

        internal List<SPWeb> ChildWebs(SPWeb parent)
        {
            return m_state.Webs.FindAll(delegate(SPWeb w) { return w.ParentWeb == parent; });
        }

        internal SPWeb AddWeb(SPWeb parent, string serverRelativeUrl)
        {
            SPWeb web = new SPWeb(this, parent, serverRelativeUrl);
            m_state.Webs.Add(web);
            return web;
        }

        internal void RemoveWeb(SPWeb web)
        {
            m_state.Webs.Remove(web);
        }

        private static string FindUrl(Guid id)
        {
            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
            {
                foreach (SPSite site in webApplication.Sites)
                {
                    if (site.ID == id)
                    {
                        return site.Url;
                    }
                }
            }
            throw new System.IO.FileNotFoundException("The site with the id " + id + " could not be found.");
        }
    }

    /// <summary>
    /// The web's removal from its site.
    /// </summary>
    public partial class SPWeb
    {
        /// <summary>
        /// Removes the web; throws SPException when it has sub webs or is the root web.
        /// </summary>
        public void Delete()
        {
            if (IsRootWeb)
            {
                throw new SPException("The root web of a site collection cannot be deleted.");
            }
            if (m_site.ChildWebs(this).Count > 0)
            {
                throw new SPException("Error deleting Web site \"" + m_serverRelativeUrl + "\". You can't delete a site that has subsites.");
            }
            m_site.RemoveWeb(this);
        }
    }

    /// <summary>
    /// The audit settings of a site.
    /// </summary>
    public partial class SPAudit
    {
        private SPAuditMaskType m_auditFlags = SPAuditMaskType.None;

        public SPAuditMaskType AuditFlags
        {
            get { return m_auditFlags; }
            set { m_auditFlags = value; }
        }

        /// <summary>
        /// The settings are kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }
    }

    [Flags]
    public enum SPAuditMaskType
    {
        None = 0,
        CheckOut = 1,
        CheckIn = 2,
        View = 4,
        Delete = 8,
        Update = 16,
        ProfileChange = 32,
        ChildDelete = 64,
        SchemaChange = 128,
        SecurityChange = 256,
        Undelete = 512,
        Workflow = 1024,
        Copy = 2048,
        Move = 4096,
        Search = 8192,
        All = -1
    }
}
