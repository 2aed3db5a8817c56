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
        private readonly string m_name;
        private readonly SPRoleType m_type;

        internal SPRoleDefinition(string name, SPRoleType type)
        {
            m_name = name;
            m_type = type;
        }

        public string Name
        {
            get { return m_name; }
        }

        public SPRoleType Type
        {
            get { return m_type; }
        }
    }

    /// <summary>
    /// The permission levels of a site collection.
    /// </summary>
    public sealed partial class SPRoleDefinitionCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> m_definitions = new List<SPRoleDefinition>();

        internal void Add(SPRoleDefinition definition)
        {
            m_definitions.Add(definition);
        }

        /// <summary>
        /// The permission level of the type; throws SPException when there is none.
        /// </summary>
        public SPRoleDefinition GetByType(SPRoleType roleType)
        {
            SPRoleDefinition definition = m_definitions.Find(delegate(SPRoleDefinition d) { return d.Type == roleType; });
            if (definition == null)
            {
                throw new SPException("Cannot find a role definition of type " + roleType + ".");
            }
            return definition;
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
    /// The permission levels a principal has on a web or list.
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
    /// The role assignments of a web or list; one per principal.
    /// </summary>
    public sealed partial class SPRoleAssignmentCollection : IEnumerable<SPRoleAssignment>
    {
        private readonly List<SPRoleAssignment> m_assignments = new List<SPRoleAssignment>();

        /// <summary>
        /// Adds the assignment; one already there for the same principal is replaced.
        /// </summary>
        public void Add(SPRoleAssignment roleAssignment)
        {
            m_assignments.RemoveAll(delegate(SPRoleAssignment a) { return a.Member.ID == roleAssignment.Member.ID; });
            m_assignments.Add(roleAssignment);
        }

        public int Count
        {
            get { return m_assignments.Count; }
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
            if (!m_definitions.Contains(roleDefinition))
            {
                m_definitions.Add(roleDefinition);
            }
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
