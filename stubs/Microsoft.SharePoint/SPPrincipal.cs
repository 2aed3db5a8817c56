// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Something that can be given rights: a user, a group or (SharePoint 2003) a role.
    /// </summary>
    public abstract partial class SPMember
    {
        private readonly int m_id;

        internal SPMember(int id)
        {
            m_id = id;
        }

        public int ID
        {
            get { return m_id; }
        }

        /// <summary>
        /// The name of the user, group or role.
        /// </summary>
        public string Name
        {
            get { return MemberName; }
            set { MemberName = value; }
        }

        internal abstract string MemberName { get; set; }
    }

    /// <summary>
    /// A user or a group of a site collection.
    /// </summary>
    public abstract partial class SPPrincipal : SPMember
    {
        private readonly SPSite m_site;
        private string m_name;

        internal SPPrincipal(SPSite site, int id, string name) : base(id)
        {
            m_site = site;
            m_name = name;
        }

        internal override string MemberName
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// The login name of a user; the name of a group.
        /// </summary>
        public abstract string LoginName { get; }

        /// <summary>
        /// The root web of the site collection the principal belongs to.
        /// </summary>
        public SPWeb ParentWeb
        {
            get { return m_site.RootWeb; }
        }

        /// <summary>
        /// The principal is kept in memory; Update keeps what was set.
        /// </summary>
        public virtual void Update()
        {
        }
    }

    /// <summary>
    /// A user of a site collection.
    /// </summary>
    public sealed partial class SPUser : SPPrincipal
    {
        private readonly string m_loginName;
        private string m_email;
        private string m_notes;
        private bool m_isSiteAdmin;
        private bool m_isDomainGroup;

        internal SPUser(SPSite site, int id, string loginName, string email, string name, string notes) : base(site, id, name)
        {
            m_loginName = loginName;
            m_email = email;
            m_notes = notes;
        }

        public override string LoginName
        {
            get { return m_loginName; }
        }

        public string Email
        {
            get { return m_email; }
            set { m_email = value; }
        }

        public string Notes
        {
            get { return m_notes; }
            set { m_notes = value; }
        }

        public bool IsSiteAdmin
        {
            get { return m_isSiteAdmin; }
            set { m_isSiteAdmin = value; }
        }

        /// <summary>
        /// True for a Windows security group or a claim that stands for many users (such as everyone).
        /// </summary>
        public bool IsDomainGroup
        {
            get { return m_isDomainGroup; }
            internal set { m_isDomainGroup = value; }
        }

        /// <summary>
        /// Users here are people; app principals are not made by this stand-in.
        /// </summary>
        public bool IsApplicationPrincipal
        {
            get { return false; }
        }

        /// <summary>
        /// The system account (SHAREPOINT\system) is hidden in the UI, and so is a user whose item in the User Information List says so.
        /// </summary>
        public bool IsHiddenInUI
        {
            get { return string.Equals(m_loginName, SPUserCollection.SystemAccountLogin, StringComparison.OrdinalIgnoreCase) || InfoHidden; }
        }

        /// <summary>
        /// There are no guests invited by e-mail here.
        /// </summary>
        public bool IsShareByEmailGuestUser
        {
            get { return false; }
        }

        /// <summary>
        /// The groups of the site collection the user is a member of.
        /// </summary>
        public SPGroupCollection Groups
        {
            get
            {
                SPGroupCollection groups = new SPGroupCollection(ParentWeb.Site);
                foreach (SPGroup group in ParentWeb.SiteGroups)
                {
                    if (group.Users.Find(m_loginName) != null)
                    {
                        groups.AddExisting(group);
                    }
                }
                return groups;
            }
        }

        public SPUserToken UserToken
        {
            get { return new SPUserToken(m_loginName); }
        }
    }

    /// <summary>
    /// A SharePoint group of a site collection.
    /// </summary>
    public sealed partial class SPGroup : SPPrincipal
    {
        private readonly SPUserCollection m_users;
        private SPMember m_owner;
        private string m_description;
        private bool m_allowMembersEditMembership;
        private bool m_allowRequestToJoinLeave;
        private bool m_onlyAllowMembersViewMembership = true;
        private bool m_autoAcceptRequestToJoinLeave;
        private string m_requestToJoinLeaveEmailSetting;

        internal SPGroup(SPSite site, int id, string name, SPMember owner, string description) : base(site, id, name)
        {
            m_users = new SPUserCollection(site, this);
            m_owner = owner;
            m_description = description;
        }

        public override string LoginName
        {
            get { return Name; }
        }

        public SPMember Owner
        {
            get { return m_owner; }
            set { m_owner = value; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public SPUserCollection Users
        {
            get { return m_users; }
        }

        public bool AllowMembersEditMembership
        {
            get { return m_allowMembersEditMembership; }
            set { m_allowMembersEditMembership = value; }
        }

        public bool AllowRequestToJoinLeave
        {
            get { return m_allowRequestToJoinLeave; }
            set { m_allowRequestToJoinLeave = value; }
        }

        public bool AutoAcceptRequestToJoinLeave
        {
            get { return m_autoAcceptRequestToJoinLeave; }
            set { m_autoAcceptRequestToJoinLeave = value; }
        }

        public string RequestToJoinLeaveEmailSetting
        {
            get { return m_requestToJoinLeaveEmailSetting; }
            set { m_requestToJoinLeaveEmailSetting = value; }
        }

        public bool OnlyAllowMembersViewMembership
        {
            get { return m_onlyAllowMembersViewMembership; }
            set { m_onlyAllowMembersViewMembership = value; }
        }

        /// <summary>
        /// True when membership is visible to everyone, or the current user is a member, the owner or a site admin.
        /// </summary>
        public bool CanCurrentUserViewMembership
        {
            get
            {
                SPUser current = ParentWeb.CurrentUser;
                return !m_onlyAllowMembersViewMembership || ContainsCurrentUser
                    || (current != null && (current.IsSiteAdmin || (m_owner != null && m_owner.ID == current.ID)));
            }
        }

        public bool ContainsCurrentUser
        {
            get { return ExplicitlyContainsCurrentUser; }
        }

        public bool ExplicitlyContainsCurrentUser
        {
            get
            {
                SPUser current = ParentWeb.CurrentUser;
                return current != null && m_users.Find(current.LoginName) != null;
            }
        }

        public void AddUser(SPUser user)
        {
            m_users.AddExisting(user);
        }

        public void AddUser(string loginName, string email, string name, string notes)
        {
            m_users.Add(loginName, email, name, notes);
        }

        public void RemoveUser(SPUser user)
        {
            m_users.Remove(user.LoginName);
        }
    }

    /// <summary>
    /// Users of a site collection, or members of a group. Users added to a group are added to the site collection too.
    /// </summary>
    public sealed partial class SPUserCollection : IEnumerable<SPUser>
    {
        internal const string SystemAccountLogin = "SHAREPOINT\\system";

        private readonly SPSite m_site;
        private readonly SPGroup m_group;
        private readonly List<SPUser> m_users = new List<SPUser>();

        internal SPUserCollection(SPSite site)
        {
            m_site = site;
        }

        internal SPUserCollection(SPSite site, SPGroup group)
        {
            m_site = site;
            m_group = group;
        }

        public void Add(string loginName, string email, string name, string notes)
        {
            if (Find(loginName) != null)
            {
                return;
            }
            if (m_group != null)
            {
                SPUserCollection siteUsers = m_site.RootWeb.SiteUsers;
                siteUsers.Add(loginName, email, name, notes);
                m_users.Add(siteUsers.Find(loginName));
            }
            else
            {
                m_users.Add(new SPUser(m_site, m_site.NextPrincipalId(), loginName, email, name, notes));
                SPUser.AddInfoItem(m_site.RootWeb.SiteUserInfoList, m_users[m_users.Count - 1]);
            }
        }

        /// <summary>
        /// Adds the users of the infos.
        /// </summary>
        public void AddCollection(SPUserInfo[] addUsersInfo)
        {
            foreach (SPUserInfo info in addUsersInfo)
            {
                Add(info.LoginName, info.Email, info.Name, info.Notes);
            }
        }

        /// <summary>
        /// The user with the login name; throws SPException when there is none.
        /// </summary>
        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = Find(loginName);
                if (user == null)
                {
                    throw new SPException("User cannot be found.");
                }
                return user;
            }
        }

        public SPUser this[int index]
        {
            get { return m_users[index]; }
        }

        /// <summary>
        /// The user with the id; throws SPException when there is none.
        /// </summary>
        public SPUser GetByID(int id)
        {
            SPUser user = m_users.Find(u => u.ID == id);
            if (user == null)
            {
                throw new SPException("User cannot be found.");
            }
            return user;
        }

        /// <summary>
        /// The user with the e-mail address; throws SPException when there is none.
        /// </summary>
        public SPUser GetByEmail(string emailAddress)
        {
            SPUser user = m_users.Find(u => string.Equals(u.Email, emailAddress, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                throw new SPException("User cannot be found.");
            }
            return user;
        }

        /// <summary>
        /// Removes the user (from the group, or from the site collection and its groups).
        /// </summary>
        public void Remove(string loginName)
        {
            RemoveUser(this[loginName]);
        }

        public void Remove(int index)
        {
            RemoveUser(m_users[index]);
        }

        public void RemoveByID(int id)
        {
            RemoveUser(GetByID(id));
        }

        public void RemoveCollection(string[] loginNames)
        {
            foreach (string loginName in loginNames)
            {
                Remove(loginName);
            }
        }

        public int Count
        {
            get { return m_users.Count; }
        }

        internal void AddExisting(SPUser user)
        {
            if (Find(user.LoginName) == null)
            {
                m_users.Add(user);
            }
        }

        /// <summary>
        /// The user with the login name, or null.
        /// </summary>
        internal SPUser Find(string loginName)
        {
            return m_users.Find(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
        }

        private void RemoveUser(SPUser user)
        {
            m_users.Remove(user);
            if (m_group == null)
            {
                foreach (SPGroup group in m_site.RootWeb.SiteGroups)
                {
                    group.Users.m_users.Remove(user);
                }
                SPUser.RemoveInfoItem(m_site.RootWeb.SiteUserInfoList, user);
            }
        }

        public IEnumerator<SPUser> GetEnumerator()
        {
            return m_users.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The SharePoint groups of a site collection.
    /// </summary>
    public sealed partial class SPGroupCollection : IEnumerable<SPGroup>
    {
        private readonly SPSite m_site;
        private readonly List<SPGroup> m_groups = new List<SPGroup>();

        internal SPGroupCollection(SPSite site)
        {
            m_site = site;
        }

        /// <summary>
        /// Creates a group; the default user, when given, becomes its first member.
        /// </summary>
        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            if (Find(name) != null)
            {
                throw new SPException("The specified name is already in use.");
            }
            SPGroup group = new SPGroup(m_site, m_site.NextPrincipalId(), name, owner, description);
            if (defaultUser != null)
            {
                group.AddUser(defaultUser);
            }
            m_groups.Add(group);
        }

        /// <summary>
        /// The group with the name; throws SPException when there is none.
        /// </summary>
        public SPGroup this[string name]
        {
            get { return GetByName(name); }
        }

        public SPGroup this[int index]
        {
            get { return m_groups[index]; }
        }

        public SPGroup GetByName(string name)
        {
            SPGroup group = Find(name);
            if (group == null)
            {
                throw new SPException("Group cannot be found.");
            }
            return group;
        }

        /// <summary>
        /// The group with the id; throws SPException when there is none.
        /// </summary>
        public SPGroup GetByID(int id)
        {
            SPGroup group = m_groups.Find(g => g.ID == id);
            if (group == null)
            {
                throw new SPException("Group cannot be found.");
            }
            return group;
        }

        /// <summary>
        /// Deletes the group; throws SPException when there is none.
        /// </summary>
        public void Remove(string name)
        {
            m_groups.Remove(GetByName(name));
        }

        public void Remove(int index)
        {
            m_groups.RemoveAt(index);
        }

        public void RemoveByID(int id)
        {
            m_groups.Remove(GetByID(id));
        }

        public int Count
        {
            get { return m_groups.Count; }
        }

        internal void AddExisting(SPGroup group)
        {
            if (!m_groups.Contains(group))
            {
                m_groups.Add(group);
            }
        }

        /// <summary>
        /// The group with the name, or null.
        /// </summary>
        internal SPGroup Find(string name)
        {
            return m_groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<SPGroup> GetEnumerator()
        {
            return m_groups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Login name, display name, e-mail and notes of a user to add.
    /// </summary>
    public struct SPUserInfo
    {
        public string LoginName;
        public string Name;
        public string Email;
        public string Notes;
    }

    /// <summary>
    /// Whom a site is opened as. There are no identities to switch here: it only carries the login name.
    /// </summary>
    public sealed partial class SPUserToken
    {
        private readonly string m_loginName;

        internal SPUserToken(string loginName)
        {
            m_loginName = loginName;
        }

        internal string LoginName
        {
            get { return m_loginName; }
        }
    }
}
