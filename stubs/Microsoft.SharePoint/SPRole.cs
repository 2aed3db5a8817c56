// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A permission level such as Full Control or Read.
    /// </summary>
    public sealed partial class SPRoleDefinition
    {
        private readonly SPRoleType m_type;
        private int m_id;
        private string m_name;
        private string m_description = "";
        private SPBasePermissions m_basePermissions;
        private int m_order;
        private bool m_hidden;

        /// <summary>
        /// A new permission level of no type, to add to a web's RoleDefinitions.
        /// </summary>
        public SPRoleDefinition()
        {
            m_type = SPRoleType.None;
        }

        internal SPRoleDefinition(string name, SPRoleType type)
        {
            m_name = name;
            m_type = type;
            m_basePermissions = PermissionsOf(type);
        }

        /// <summary>
        /// Set when the definition is added to a web's collection.
        /// </summary>
        public int Id
        {
            get { return m_id; }
            internal set { m_id = value; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public SPRoleType Type
        {
            get { return m_type; }
        }

        public SPBasePermissions BasePermissions
        {
            get { return m_basePermissions; }
            set { m_basePermissions = value; }
        }

        public int Order
        {
            get { return m_order; }
            set { m_order = value; }
        }

        public bool Hidden
        {
            get { return m_hidden; }
        }

        /// <summary>
        /// The definition is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }

        /// <summary>
        /// A copy with the same id, for a web that breaks inheritance of permission levels.
        /// </summary>
        internal SPRoleDefinition Copy()
        {
            SPRoleDefinition copy = new SPRoleDefinition(m_name, m_type);
            copy.m_id = m_id;
            copy.m_description = m_description;
            copy.m_basePermissions = m_basePermissions;
            copy.m_order = m_order;
            return copy;
        }

        /// <summary>
        /// The permissions of the built-in permission levels.
        /// </summary>
        private static SPBasePermissions PermissionsOf(SPRoleType type)
        {
            const SPBasePermissions read = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions
                | SPBasePermissions.ViewFormPages | SPBasePermissions.Open | SPBasePermissions.ViewPages | SPBasePermissions.BrowseUserInfo
                | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs | SPBasePermissions.CreateAlerts;
            const SPBasePermissions contribute = read | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems
                | SPBasePermissions.DeleteListItems | SPBasePermissions.DeleteVersions | SPBasePermissions.ManagePersonalViews
                | SPBasePermissions.AddDelPrivateWebParts | SPBasePermissions.UpdatePersonalWebParts | SPBasePermissions.BrowseDirectories
                | SPBasePermissions.EditMyUserInfo;
            switch (type)
            {
                case SPRoleType.Guest:
                    return SPBasePermissions.Open | SPBasePermissions.ViewFormPages | SPBasePermissions.BrowseUserInfo | SPBasePermissions.UseRemoteAPIs;
                case SPRoleType.Reader:
                    return read;
                case SPRoleType.Contributor:
                    return contribute;
                case SPRoleType.Editor:
                    return contribute | SPBasePermissions.ManageLists;
                case SPRoleType.WebDesigner:
                    return contribute | SPBasePermissions.ManageLists | SPBasePermissions.ApproveItems | SPBasePermissions.CancelCheckout
                        | SPBasePermissions.AddAndCustomizePages | SPBasePermissions.ApplyThemeAndBorder | SPBasePermissions.ApplyStyleSheets;
                case SPRoleType.Administrator:
                    return SPBasePermissions.FullMask;
                default:
                    return SPBasePermissions.EmptyMask;
            }
        }
    }

    /// <summary>
    /// The permission levels of a web: the root web's, or the web's own once inheritance is broken.
    /// </summary>
    public sealed partial class SPRoleDefinitionCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly SPWeb m_web;
        private readonly List<SPRoleDefinition> m_definitions = new List<SPRoleDefinition>();
        private bool m_unique;
        private int m_lastId = 1073741823;

        internal SPRoleDefinitionCollection(SPWeb web)
        {
            m_web = web;
        }

        /// <summary>
        /// True for the root web, and for a web that broke inheritance.
        /// </summary>
        internal bool IsUnique
        {
            get { return m_web.ParentWeb == null || m_unique; }
        }

        private List<SPRoleDefinition> Definitions
        {
            get { return IsUnique ? m_definitions : m_web.ParentWeb.RoleDefinitions.Definitions; }
        }

        /// <summary>
        /// Adds the permission level; throws SPException when its name is taken.
        /// </summary>
        public void Add(SPRoleDefinition role)
        {
            if (IsUnique == false)
            {
                throw new SPException("You cannot customize permission levels in a web site with inherited permission levels.");
            }
            if (Find(role.Name) != null)
            {
                throw new SPException("The permission level \"" + role.Name + "\" already exists.");
            }
            m_lastId++;
            role.Id = m_lastId;
            m_definitions.Add(role);
        }

        /// <summary>
        /// The permission level with the name; throws SPException when there is none.
        /// </summary>
        public SPRoleDefinition this[string name]
        {
            get
            {
                SPRoleDefinition definition = Find(name);
                if (definition == null)
                {
                    throw new SPException("Permission level cannot be found.");
                }
                return definition;
            }
        }

        public SPRoleDefinition this[int index]
        {
            get { return Definitions[index]; }
        }

        public SPRoleDefinition GetById(int id)
        {
            SPRoleDefinition definition = Definitions.Find(d => d.Id == id);
            if (definition == null)
            {
                throw new SPException("Permission level cannot be found.");
            }
            return definition;
        }

        /// <summary>
        /// The permission level of the type; throws SPException when there is none.
        /// </summary>
        public SPRoleDefinition GetByType(SPRoleType roleType)
        {
            SPRoleDefinition definition = Definitions.Find(d => d.Type == roleType);
            if (definition == null)
            {
                throw new SPException("Cannot find a role definition of type " + roleType + ".");
            }
            return definition;
        }

        /// <summary>
        /// Deletes the permission level, and its bindings in the web's role assignments.
        /// </summary>
        public void DeleteById(int id)
        {
            SPRoleDefinition definition = GetById(id);
            m_definitions.Remove(definition);
            foreach (SPRoleAssignment assignment in m_web.RoleAssignments)
            {
                assignment.RoleDefinitionBindings.Remove(definition);
            }
        }

        public void Delete(string name)
        {
            DeleteById(this[name].Id);
        }

        /// <summary>
        /// Gives the web its own permission levels, copies of the parent's when asked; the web gets its own role
        /// assignments too, copies of the parent's when keepRoleAssignments, bound to the copied levels.
        /// </summary>
        public void BreakInheritance(bool copyRoleDefinitions, bool keepRoleAssignments)
        {
            if (IsUnique)
            {
                return;
            }
            Dictionary<SPRoleDefinition, SPRoleDefinition> copies = new Dictionary<SPRoleDefinition, SPRoleDefinition>();
            m_definitions.Clear();
            if (copyRoleDefinitions)
            {
                foreach (SPRoleDefinition parent in m_web.ParentWeb.RoleDefinitions.Definitions)
                {
                    SPRoleDefinition copy = parent.Copy();
                    copies[parent] = copy;
                    m_definitions.Add(copy);
                    m_lastId = Math.Max(m_lastId, copy.Id);
                }
            }
            m_unique = true;
            m_web.BreakRoleInheritance(keepRoleAssignments);
            foreach (SPRoleAssignment assignment in m_web.RoleAssignments)
            {
                List<SPRoleDefinition> bound = new List<SPRoleDefinition>(assignment.RoleDefinitionBindings);
                assignment.RoleDefinitionBindings.RemoveAll();
                foreach (SPRoleDefinition definition in bound)
                {
                    SPRoleDefinition copy;
                    if (copies.TryGetValue(definition, out copy))
                    {
                        assignment.RoleDefinitionBindings.Add(copy);
                    }
                }
            }
        }

        public int Count
        {
            get { return Definitions.Count; }
        }

        internal SPRoleDefinition Find(string name)
        {
            return Definitions.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator()
        {
            return Definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The permission levels a principal has on a web, list or item.
    /// </summary>
    public sealed partial class SPRoleAssignment
    {
        private readonly SPPrincipal m_member;
        private readonly SPRoleDefinitionBindingCollection m_bindings = new SPRoleDefinitionBindingCollection();

        public SPRoleAssignment(SPPrincipal principal)
        {
            m_member = principal;
        }

        public SPPrincipal Member
        {
            get { return m_member; }
        }

        public SPRoleDefinitionBindingCollection RoleDefinitionBindings
        {
            get { return m_bindings; }
        }

        /// <summary>
        /// The assignment is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }
    }

    /// <summary>
    /// The role assignments of a web, list or item; one per principal.
    /// </summary>
    public sealed partial class SPRoleAssignmentCollection : IEnumerable<SPRoleAssignment>
    {
        private readonly SPSecurableObject m_parent;
        private readonly List<SPRoleAssignment> m_assignments = new List<SPRoleAssignment>();

        internal SPRoleAssignmentCollection(SPSecurableObject parent)
        {
            m_parent = parent;
        }

        public SPSecurableObject Parent
        {
            get { return m_parent; }
        }

        /// <summary>
        /// Adds the assignment; the bindings of one already there for the same principal are added to it.
        /// </summary>
        public void Add(SPRoleAssignment roleAssignment)
        {
            SPRoleAssignment existing = Find(roleAssignment.Member.ID);
            if (existing == null)
            {
                m_assignments.Add(roleAssignment);
                return;
            }
            if (!ReferenceEquals(existing, roleAssignment))
            {
                foreach (SPRoleDefinition definition in roleAssignment.RoleDefinitionBindings)
                {
                    existing.RoleDefinitionBindings.Add(definition);
                }
            }
        }

        /// <summary>
        /// Gives the principal no role here.
        /// </summary>
        public void Remove(SPPrincipal principal)
        {
            Remove(principal.ID);
        }

        public void Remove(int principalId)
        {
            m_assignments.RemoveAll(a => a.Member.ID == principalId);
        }

        /// <summary>
        /// The assignment of the principal; throws ArgumentException when it has none, as SharePoint does.
        /// </summary>
        public SPRoleAssignment GetAssignmentByPrincipal(SPPrincipal principal)
        {
            SPRoleAssignment assignment = Find(principal.ID);
            if (assignment == null)
            {
                throw new ArgumentException("Value does not fall within the expected range.");
            }
            return assignment;
        }

        public SPRoleAssignment this[int index]
        {
            get { return m_assignments[index]; }
        }

        public int Count
        {
            get { return m_assignments.Count; }
        }

        internal void Clear()
        {
            m_assignments.Clear();
        }

        private SPRoleAssignment Find(int principalId)
        {
            return m_assignments.Find(a => a.Member.ID == principalId);
        }

        public IEnumerator<SPRoleAssignment> GetEnumerator()
        {
            return m_assignments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The permission levels bound to one role assignment.
    /// </summary>
    public sealed partial class SPRoleDefinitionBindingCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> m_definitions = new List<SPRoleDefinition>();

        public void Add(SPRoleDefinition roleDefinition)
        {
            if (!Contains(roleDefinition))
            {
                m_definitions.Add(roleDefinition);
            }
        }

        public bool Contains(SPRoleDefinition roleDefinition)
        {
            return m_definitions.Exists(d => Same(d, roleDefinition));
        }

        public void Remove(SPRoleDefinition roleDefinition)
        {
            m_definitions.RemoveAll(d => Same(d, roleDefinition));
        }

        private static bool Same(SPRoleDefinition a, SPRoleDefinition b)
        {
            return ReferenceEquals(a, b) || (a.Id != 0 && a.Id == b.Id && a.Name == b.Name);
        }

        public void Remove(int index)
        {
            m_definitions.RemoveAt(index);
        }

        public void RemoveAll()
        {
            m_definitions.Clear();
        }

        public SPRoleDefinition this[int index]
        {
            get { return m_definitions[index]; }
        }

        public int Count
        {
            get { return m_definitions.Count; }
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator()
        {
            return m_definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A permission level seen as a SharePoint 2003 role (SPWeb.Roles); its users are those assigned it on the web.
    /// </summary>
    public sealed partial class SPRole : SPMember
    {
        private readonly SPWeb m_web;
        private readonly SPRoleDefinition m_definition;

        internal SPRole(SPWeb web, SPRoleDefinition definition) : base(definition.Id)
        {
            m_web = web;
            m_definition = definition;
        }

        internal override string MemberName
        {
            get { return m_definition.Name; }
            set { m_definition.Name = value; }
        }

        public string Description
        {
            get { return m_definition.Description; }
        }

        public SPRoleType Type
        {
            get { return m_definition.Type; }
        }

        /// <summary>
        /// The users given this permission level on the web, directly or through a group.
        /// </summary>
        public SPUserCollection Users
        {
            get
            {
                SPUserCollection users = new SPUserCollection(m_web.Site);
                foreach (SPRoleAssignment assignment in m_web.RoleAssignments)
                {
                    if (!assignment.RoleDefinitionBindings.Contains(m_definition))
                    {
                        continue;
                    }
                    SPUser user = assignment.Member as SPUser;
                    SPGroup group = assignment.Member as SPGroup;
                    if (user != null)
                    {
                        users.AddExisting(user);
                    }
                    else if (group != null)
                    {
                        foreach (SPUser member in group.Users)
                        {
                            users.AddExisting(member);
                        }
                    }
                }
                return users;
            }
        }
    }

    /// <summary>
    /// The permission levels of a web seen as SharePoint 2003 roles.
    /// </summary>
    public sealed partial class SPRoleCollection : IEnumerable<SPRole>
    {
        private readonly SPWeb m_web;

        internal SPRoleCollection(SPWeb web)
        {
            m_web = web;
        }

        /// <summary>
        /// The role with the name; throws SPException when there is none.
        /// </summary>
        public SPRole this[string name]
        {
            get { return new SPRole(m_web, m_web.RoleDefinitions[name]); }
        }

        public SPRole GetSpecialRole(SPRoleType type)
        {
            return new SPRole(m_web, m_web.RoleDefinitions.GetByType(type));
        }

        public int Count
        {
            get { return m_web.RoleDefinitions.Count; }
        }

        public IEnumerator<SPRole> GetEnumerator()
        {
            foreach (SPRoleDefinition definition in m_web.RoleDefinitions)
            {
                yield return new SPRole(m_web, definition);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPRoleType
    {
        None = 0,
        Guest = 1,
        Reader = 2,
        Contributor = 3,
        WebDesigner = 4,
        Administrator = 5,
        Editor = 6
    }
}
