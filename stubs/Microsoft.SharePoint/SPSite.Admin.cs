// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Security and administration of a site collection. What belongs to the site collection is kept on its
    /// root web (which every SPSite handle of it shares); CatchAccessDeniedException and Zone belong to the handle.
    /// </summary>
    public partial class SPSite
    {
        private bool m_catchAccessDeniedException = true;
        private SPUserToken m_userToken;

        /// <summary>
        /// Opens the site collection as the user of the token (there are no identities to switch here:
        /// the token is kept and SPWeb.CurrentUser still answers the request's or process's user).
        /// </summary>
        public SPSite(string requestUrl, SPUserToken userToken) : this(requestUrl)
        {
            m_userToken = userToken;
        }

        public SPUserToken UserToken
        {
            get { return m_userToken ?? new SPUserToken(SPWeb.CurrentLoginName); }
        }

        /// <summary>
        /// The system account of the site collection.
        /// </summary>
        public SPUser SystemAccount
        {
            get
            {
                SPUser user = RootWeb.EnsureUser(SPUserCollection.SystemAccountLogin);
                user.Name = "System Account";
                return user;
            }
        }

        public bool CatchAccessDeniedException
        {
            get { return m_catchAccessDeniedException; }
            set { m_catchAccessDeniedException = value; }
        }

        /// <summary>
        /// Sites are opened by their Default zone URL here.
        /// </summary>
        public SPUrlZone Zone
        {
            get { return SPUrlZone.Default; }
        }

        /// <summary>
        /// The owner: the first site collection administrator, unless set.
        /// </summary>
        public SPUser Owner
        {
            get
            {
                SPUser owner = RootWeb.SiteOwner;
                if (owner == null)
                {
                    foreach (SPUser user in RootWeb.SiteUsers)
                    {
                        if (user.IsSiteAdmin)
                        {
                            return user;
                        }
                    }
                }
                return owner;
            }
            set { RootWeb.SiteOwner = value; }
        }

        public SPUser SecondaryContact
        {
            get { return RootWeb.SiteSecondaryContact; }
            set { RootWeb.SiteSecondaryContact = value; }
        }

        public bool ReadOnly
        {
            get { return RootWeb.SiteReadOnly; }
            set { RootWeb.SiteReadOnly = value; }
        }

        public bool WriteLocked
        {
            get { return RootWeb.SiteWriteLocked; }
            set { RootWeb.SiteWriteLocked = value; }
        }

        /// <summary>
        /// The content database of the web application (it has one).
        /// </summary>
        public SPContentDatabase ContentDatabase
        {
            get { return WebApplication.ContentDatabases[0]; }
        }

        public SPEventReceiverDefinitionCollection EventReceivers
        {
            get { return RootWeb.SiteEventReceivers; }
        }

        public SPUserCustomActionCollection UserCustomActions
        {
            get { return RootWeb.SiteUserCustomActions; }
        }

        /// <summary>
        /// The feature definitions of the site collection's own (sandboxed) solutions.
        /// </summary>
        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return RootWeb.SiteFeatureDefinitions; }
        }

        /// <summary>
        /// Adds a work item to the content database, for the work item timer job of its type.
        /// </summary>
        public Guid AddWorkItem(Guid gWorkItemId, DateTime schdDateTime, Guid gWorkItemType, Guid gWebId, Guid gParentId, int nItemId, bool fSetWebId, Guid gItemGuid, Guid gBatchId, int nUserId, byte[] rgbBinaryPayload, string strTextPayload, Guid gProcessingId)
        {
            Guid id = gWorkItemId == Guid.Empty ? Guid.NewGuid() : gWorkItemId;
            DateTime due = schdDateTime.Kind == DateTimeKind.Local ? schdDateTime.ToUniversalTime() : schdDateTime;
            ContentDatabase.WorkItems.Add(new SPWorkItem(id, due, gWorkItemType, ID, fSetWebId ? gWebId : Guid.Empty, gParentId, nItemId, gItemGuid, gBatchId, nUserId, rgbBinaryPayload, strTextPayload, gProcessingId));
            return id;
        }
    }

    /// <summary>
    /// The state of a site collection kept on its root web.
    /// </summary>
    public partial class SPWeb
    {
        private SPEventReceiverDefinitionCollection m_siteEventReceivers;
        private SPUserCustomActionCollection m_siteUserCustomActions;
        private SPFeatureDefinitionCollection m_siteFeatureDefinitions;
        private SPAudit m_siteAudit;

        internal SPUser SiteOwner { get; set; }

        internal SPUser SiteSecondaryContact { get; set; }

        internal bool SiteReadOnly { get; set; }

        internal bool SiteWriteLocked { get; set; }

        internal string SitePortalName { get; set; }

        internal string SitePortalUrl { get; set; }

        internal SPAudit SiteAudit
        {
            get
            {
                if (m_siteAudit == null)
                {
                    m_siteAudit = new SPAudit();
                }
                return m_siteAudit;
            }
        }

        internal SPEventReceiverDefinitionCollection SiteEventReceivers
        {
            get
            {
                if (m_siteEventReceivers == null)
                {
                    m_siteEventReceivers = new SPEventReceiverDefinitionCollection();
                }
                return m_siteEventReceivers;
            }
        }

        internal SPUserCustomActionCollection SiteUserCustomActions
        {
            get
            {
                if (m_siteUserCustomActions == null)
                {
                    m_siteUserCustomActions = new SPUserCustomActionCollection(SPUserCustomActionScope.Site);
                }
                return m_siteUserCustomActions;
            }
        }

        internal SPFeatureDefinitionCollection SiteFeatureDefinitions
        {
            get
            {
                if (m_siteFeatureDefinitions == null)
                {
                    m_siteFeatureDefinitions = new SPFeatureDefinitionCollection(SPFarm.Local);
                }
                return m_siteFeatureDefinitions;
            }
        }
    }
}
