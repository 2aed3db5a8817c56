// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Workflow
{
    /// <summary>
    /// A workflow bound to a web, list or content type. There is no workflow engine here: associations are kept,
    /// and no instance ever runs.
    /// </summary>
    public sealed partial class SPWorkflowAssociation
    {
        private readonly Guid m_id = Guid.NewGuid();

        internal SPWorkflowAssociation(string name)
        {
            Name = name;
            Enabled = true;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public bool MarkedForDelete { get; internal set; }

        public bool IsDeclarative { get; internal set; }

        /// <summary>
        /// No workflow runs in this stand-in.
        /// </summary>
        public int RunningInstances
        {
            get { return 0; }
        }

        public SPWeb ParentWeb { get; internal set; }

        public SPList ParentList { get; internal set; }

        public SPContentType ParentContentType { get; internal set; }
    }

    /// <summary>
    /// The workflow associations of a web, list or content type.
    /// </summary>
    public sealed partial class SPWorkflowAssociationCollection : IEnumerable<SPWorkflowAssociation>
    {
        private readonly List<SPWorkflowAssociation> m_associations = new List<SPWorkflowAssociation>();

        public SPWorkflowAssociation Add(SPWorkflowAssociation association)
        {
            if (!m_associations.Contains(association))
            {
                m_associations.Add(association);
            }
            return association;
        }

        /// <summary>
        /// Keeps the changes of an association of this collection; throws ArgumentException for another one.
        /// </summary>
        public void Update(SPWorkflowAssociation association)
        {
            if (!m_associations.Contains(association))
            {
                throw new ArgumentException("The workflow association is not in this collection.", "association");
            }
        }

        public void Remove(SPWorkflowAssociation association)
        {
            m_associations.Remove(association);
        }

        public SPWorkflowAssociation this[Guid id]
        {
            get { return m_associations.Find(a => a.Id == id); }
        }

        public int Count
        {
            get { return m_associations.Count; }
        }

        public IEnumerator<SPWorkflowAssociation> GetEnumerator()
        {
            return m_associations.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
