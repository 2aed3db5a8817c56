// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A custom action (menu item, ribbon extension, script link) of a site collection, web or list.
    /// It is kept here; nothing renders it.
    /// </summary>
    public sealed partial class SPUserCustomAction
    {
        private readonly SPUserCustomActionCollection m_collection;
        private readonly Guid m_id = Guid.NewGuid();

        internal SPUserCustomAction(SPUserCustomActionCollection collection)
        {
            m_collection = collection;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public SPUserCustomActionScope Scope
        {
            get { return m_collection.Scope; }
        }

        public string Name { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Location { get; set; }

        public string Group { get; set; }

        public int Sequence { get; set; }

        public string Url { get; set; }

        public string ImageUrl { get; set; }

        public SPBasePermissions Rights { get; set; }

        public string CommandUIExtension { get; set; }

        public string ScriptSrc { get; set; }

        public string ScriptBlock { get; set; }

        public string RegistrationId { get; set; }

        public SPUserCustomActionRegistrationType RegistrationType { get; set; }

        /// <summary>
        /// Keeps the action in its collection (an action made by Add is kept from its first Update).
        /// </summary>
        public void Update()
        {
            m_collection.Keep(this);
        }

        public void Delete()
        {
            m_collection.Remove(this);
        }
    }

    /// <summary>
    /// The custom actions of a site collection, web or list.
    /// </summary>
    public sealed partial class SPUserCustomActionCollection : IEnumerable<SPUserCustomAction>
    {
        private readonly SPUserCustomActionScope m_scope;
        private readonly List<SPUserCustomAction> m_actions = new List<SPUserCustomAction>();

        internal SPUserCustomActionCollection(SPUserCustomActionScope scope)
        {
            m_scope = scope;
        }

        internal SPUserCustomActionScope Scope
        {
            get { return m_scope; }
        }

        /// <summary>
        /// A new action; it joins the collection on its Update.
        /// </summary>
        public SPUserCustomAction Add()
        {
            return new SPUserCustomAction(this);
        }

        /// <summary>
        /// The action with the id, or null.
        /// </summary>
        public SPUserCustomAction this[Guid id]
        {
            get { return m_actions.Find(a => a.Id == id); }
        }

        public int Count
        {
            get { return m_actions.Count; }
        }

        public void Clear()
        {
            m_actions.Clear();
        }

        internal void Keep(SPUserCustomAction action)
        {
            if (!m_actions.Contains(action))
            {
                m_actions.Add(action);
            }
        }

        internal void Remove(SPUserCustomAction action)
        {
            m_actions.Remove(action);
        }

        public IEnumerator<SPUserCustomAction> GetEnumerator()
        {
            return new List<SPUserCustomAction>(m_actions).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPUserCustomActionScope
    {
        Unknown = 0,
        Site = 2,
        Web = 3,
        List = 4
    }

    public enum SPUserCustomActionRegistrationType
    {
        None = 0,
        List = 1,
        ContentType = 2,
        ProgId = 3,
        FileType = 4
    }
}
