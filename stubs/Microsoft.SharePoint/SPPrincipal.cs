// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A user or a group of a site collection.
    /// </summary>
    public abstract partial class SPPrincipal
    {
        private readonly int m_id;
        private string m_name;

        internal SPPrincipal(int id, string name)
        {
            m_id = id;
            m_name = name;
        }

        public int ID
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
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

        internal SPUser(int id, string loginName, string email, string name, string notes) : base(id, name)
        {
            m_loginName = loginName;
            m_email = email;
            m_notes = notes;
        }

        public string LoginName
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
    }

    /// <summary>
    /// A SharePoint group of a site collection.
    /// </summary>
    public sealed partial class SPGroup : SPPrincipal
    {
        private readonly SPUserCollection m_users;
        private SPPrincipal m_owner;
        private string m_description;

        internal SPGroup(SPSite site, int id, string name, SPPrincipal owner, string description) : base(id, name)
        {
            m_users = new SPUserCollection(site);
            m_owner = owner;
            m_description = description;
        }

        public SPPrincipal Owner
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

        public void AddUser(SPUser user)
        {
            m_users.AddExisting(user);
        }
    }

    /// <summary>
    /// Users of a site collection, or members of a group.
    /// </summary>
    public sealed partial class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly SPSite m_site;
        private readonly List<SPUser> m_users = new List<SPUser>();

        internal SPUserCollection(SPSite site)
        {
            m_site = site;
        }

        public void Add(string loginName, string email, string name, string notes)
        {
            if (Find(loginName) == null)
            {
                m_users.Add(new SPUser(m_site.NextPrincipalId(), loginName, email, name, notes));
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

        private SPUser Find(string loginName)
        {
            return m_users.Find(delegate(SPUser u) { return string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase); });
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
        public void Add(string name, SPPrincipal owner, SPUser defaultUser, string description)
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
            get
            {
                SPGroup group = Find(name);
                if (group == null)
                {
                    throw new SPException("Group cannot be found.");
                }
                return group;
            }
        }

        public int Count
        {
            get { return m_groups.Count; }
        }

        private SPGroup Find(string name)
        {
            return m_groups.Find(delegate(SPGroup g) { return string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase); });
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
}
