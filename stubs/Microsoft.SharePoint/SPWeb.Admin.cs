// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Security of a web: role assignments (SPSecurableObject), users, the current user, event receivers, custom actions.
    /// </summary>
    public partial class SPWeb : SPSecurableObject
    {
        private readonly SPEventReceiverDefinitionCollection m_eventReceivers = new SPEventReceiverDefinitionCollection();
        private Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection m_workflowAssociations;
        private SPUserCustomActionCollection m_userCustomActions;
        private string m_requestAccessEmail;
        private SPWeb.WebAnonymousState m_anonymousState = SPWeb.WebAnonymousState.Disabled;
        private List<SPGroup> m_associatedGroups;

        internal override SPSecurableObject SecurableParent
        {
            get { return ParentWeb; }
        }

        internal override SPWeb SecurableWeb
        {
            get { return this; }
        }

        /// <summary>
        /// The user of the current HTTP request when it is authenticated, else the account the process runs as
        /// (the host makes that account the site collection's owner). The user is added to the site's users.
        /// </summary>
        public SPUser CurrentUser
        {
            get { return EnsureUser(CurrentLoginName); }
        }

        internal static string CurrentLoginName
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http != null && http.User != null && http.User.Identity != null && http.User.Identity.IsAuthenticated)
                {
                    return http.User.Identity.Name;
                }
                return Environment.UserDomainName + "\\" + Environment.UserName;
            }
        }

        /// <summary>
        /// The site user with the login name, added when not yet there. There is no directory here to look
        /// the login up in: every non-empty login name stands for a user; claims for groups of users
        /// (c:0..., NT AUTHORITY\...) are domain groups.
        /// </summary>
        public SPUser EnsureUser(string logonName)
        {
            if (string.IsNullOrEmpty(logonName))
            {
                throw new SPException("The user does not exist or is not unique.");
            }
            SPUser user = SiteUsers.Find(logonName);
            if (user == null)
            {
                string name = logonName;
                int cut = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('|'));
                if (cut >= 0 && cut < name.Length - 1)
                {
                    name = name.Substring(cut + 1);
                }
                SiteUsers.Add(logonName, "", name, "");
                user = SiteUsers.Find(logonName);
                user.IsDomainGroup = logonName.StartsWith("c:0", StringComparison.OrdinalIgnoreCase)
                    || logonName.StartsWith("NT AUTHORITY\\", StringComparison.OrdinalIgnoreCase);
            }
            return user;
        }

        /// <summary>
        /// The users of the site collection (SharePoint's AllUsers also holds users known only by their rights).
        /// </summary>
        public SPUserCollection AllUsers
        {
            get { return SiteUsers; }
        }

        /// <summary>
        /// The groups that have a role on this web.
        /// </summary>
        public SPGroupCollection Groups
        {
            get
            {
                SPGroupCollection groups = new SPGroupCollection(Site);
                foreach (SPRoleAssignment assignment in RoleAssignments)
                {
                    SPGroup group = assignment.Member as SPGroup;
                    if (group != null)
                    {
                        groups.AddExisting(group);
                    }
                }
                return groups;
            }
        }

        /// <summary>
        /// The groups shown on the web's people and groups page (its quick launch of groups): at first the owner,
        /// member and visitor groups, those that are set; what is added or removed is kept.
        /// </summary>
        public IList<SPGroup> AssociatedGroups
        {
            get
            {
                if (m_associatedGroups == null)
                {
                    m_associatedGroups = new List<SPGroup>();
                    foreach (SPGroup group in new SPGroup[] { AssociatedOwnerGroup, AssociatedMemberGroup, AssociatedVisitorGroup })
                    {
                        if (group != null && !m_associatedGroups.Contains(group))
                        {
                            m_associatedGroups.Add(group);
                        }
                    }
                }
                return m_associatedGroups;
            }
        }

        /// <summary>
        /// The web's permission levels seen as SharePoint 2003 roles.
        /// </summary>
        public SPRoleCollection Roles
        {
            get { return new SPRoleCollection(this); }
        }

        public bool HasUniqueRoleDefinitions
        {
            get { return RoleDefinitions.IsUnique; }
        }

        public bool UserIsSiteAdmin
        {
            get
            {
                SPUser user = CurrentUser;
                return user != null && user.IsSiteAdmin;
            }
        }

        public string RequestAccessEmail
        {
            get { return m_requestAccessEmail; }
            set { m_requestAccessEmail = value; }
        }

        public SPWeb.WebAnonymousState AnonymousState
        {
            get { return m_anonymousState; }
            set { m_anonymousState = value; }
        }

        /// <summary>
        /// True when anonymous users may see the whole web.
        /// </summary>
        public bool AllowAnonymousAccess
        {
            get { return m_anonymousState == SPWeb.WebAnonymousState.On; }
        }

        /// <summary>
        /// The workflows bound here (kept; there is no workflow engine).
        /// </summary>
        public Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection WorkflowAssociations
        {
            get
            {
                if (m_workflowAssociations == null)
                {
                    m_workflowAssociations = new Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection();
                }
                return m_workflowAssociations;
            }
        }

        public SPEventReceiverDefinitionCollection EventReceivers
        {
            get { return m_eventReceivers; }
        }

        /// <summary>
        /// The feature definitions of the site collection's own (sandboxed) solutions.
        /// </summary>
        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return Site.FeatureDefinitions; }
        }

        public SPUserCustomActionCollection UserCustomActions
        {
            get
            {
                if (m_userCustomActions == null)
                {
                    m_userCustomActions = new SPUserCustomActionCollection(SPUserCustomActionScope.Web);
                }
                return m_userCustomActions;
            }
        }

        public enum WebAnonymousState
        {
            Disabled = 0,
            Enabled = 1,
            On = 2
        }
    }
}
