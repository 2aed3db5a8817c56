// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Navigation
{
    /// <summary>
    /// The navigation of a web: the quick launch, the top navigation bar and the search navigation, each a tree of nodes.
    /// </summary>
    public sealed partial class SPNavigation
    {
        private readonly SPWeb m_web;
        private readonly SPNavigationNodeCollection m_quickLaunch;
        private readonly SPNavigationNodeCollection m_topNavigationBar;
        private readonly SPNavigationNodeCollection m_searchNav;
        private bool m_useShared;
        private int m_lastNodeId = 2000;

        internal SPNavigation(SPWeb web)
        {
            m_web = web;
            m_quickLaunch = new SPNavigationNodeCollection(this, null);
            m_topNavigationBar = new SPNavigationNodeCollection(this, null);
            m_searchNav = new SPNavigationNodeCollection(this, null);
            // A sub web inherits the top navigation bar of its parent until it is given its own.
            m_useShared = !web.IsRootWeb;
        }

        public SPWeb Web
        {
            get { return m_web; }
        }

        public SPNavigationNodeCollection QuickLaunch
        {
            get { return m_quickLaunch; }
        }

        /// <summary>
        /// The top navigation bar; when the web shares its parent's, null (as SharePoint does).
        /// </summary>
        public SPNavigationNodeCollection TopNavigationBar
        {
            get { return m_useShared ? null : m_topNavigationBar; }
        }

        public SPNavigationNodeCollection SearchNav
        {
            get { return m_searchNav; }
        }

        /// <summary>
        /// Whether the web shows its parent's top navigation bar. The root web has no parent and never shares.
        /// </summary>
        public bool UseShared
        {
            get { return m_useShared; }
            set
            {
                if (value && m_web.IsRootWeb)
                {
                    throw new SPException("The top-level site cannot inherit navigation from a parent site.");
                }
                m_useShared = value;
            }
        }

        /// <summary>
        /// Adds the node as the last child of the quick launch heading (the heading is made when it is missing).
        /// </summary>
        public SPNavigationNode AddToQuickLaunch(SPNavigationNode node, SPQuickLaunchHeading heading)
        {
            SPNavigationNode headingNode = null;
            foreach (SPNavigationNode candidate in m_quickLaunch)
            {
                if (candidate.Id == (int)heading)
                {
                    headingNode = candidate;
                    break;
                }
            }
            if (headingNode == null)
            {
                headingNode = new SPNavigationNode(heading.ToString(), "");
                m_quickLaunch.AddAsLast(headingNode, (int)heading);
            }
            return headingNode.Children.AddAsLast(node);
        }

        internal int NextNodeId()
        {
            m_lastNodeId++;
            return m_lastNodeId;
        }
    }

    /// <summary>
    /// The headings of the quick launch, by the ids SharePoint gives their nodes.
    /// </summary>
    public enum SPQuickLaunchHeading
    {
        Sites = 1026
    }

    /// <summary>
    /// A node of the navigation: title, URL, properties and child nodes. A new node gets its id when it is added to a collection.
    /// </summary>
    public sealed partial class SPNavigationNode
    {
        private readonly Hashtable m_properties = new Hashtable();
        private readonly SPUserResource m_titleResource;
        private SPNavigationNodeCollection m_children;
        private SPNavigationNodeCollection m_parentCollection;
        private int m_id;
        private string m_title;
        private string m_url;
        private bool m_isExternal;
        private bool m_isVisible = true;

        public SPNavigationNode(string title, string url)
            : this(title, url, false)
        {
        }

        public SPNavigationNode(string title, string url, bool isExternal)
        {
            m_title = title;
            m_url = url;
            m_isExternal = isExternal;
            m_titleResource = new SPUserResource();
        }

        public int Id
        {
            get { return m_id; }
        }

        public string Title
        {
            get { return m_title; }
            set { m_title = value; }
        }

        /// <summary>
        /// The title in every language of the web.
        /// </summary>
        public SPUserResource TitleResource
        {
            get { return m_titleResource; }
        }

        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public bool IsExternal
        {
            get { return m_isExternal; }
        }

        public bool IsVisible
        {
            get { return m_isVisible; }
            set { m_isVisible = value; }
        }

        public Hashtable Properties
        {
            get { return m_properties; }
        }

        /// <summary>
        /// The child nodes; a node that is not yet in a navigation has none to add to.
        /// </summary>
        public SPNavigationNodeCollection Children
        {
            get
            {
                if (m_parentCollection == null)
                {
                    throw new SPException("The navigation node has not been added to a navigation yet.");
                }
                if (m_children == null)
                {
                    m_children = new SPNavigationNodeCollection(m_parentCollection.Navigation, this);
                }
                return m_children;
            }
        }

        public SPNavigationNode Parent
        {
            get { return m_parentCollection == null ? null : m_parentCollection.Parent; }
        }

        public SPNavigation Navigation
        {
            get { return m_parentCollection == null ? null : m_parentCollection.Navigation; }
        }

        /// <summary>
        /// The node lives in its collection; Update keeps what was set.
        /// </summary>
        public void Update()
        {
            if (m_parentCollection == null)
            {
                throw new SPException("The navigation node has not been added to a navigation yet.");
            }
        }

        public void Delete()
        {
            if (m_parentCollection != null)
            {
                m_parentCollection.Delete(this);
            }
        }

        internal void Attach(SPNavigationNodeCollection collection, int id)
        {
            m_parentCollection = collection;
            m_id = id;
        }

        internal void Detach()
        {
            m_parentCollection = null;
        }
    }

    /// <summary>
    /// The ordered child nodes of a navigation node or a navigation root.
    /// </summary>
    public sealed partial class SPNavigationNodeCollection : IEnumerable<SPNavigationNode>
    {
        private readonly SPNavigation m_navigation;
        private readonly SPNavigationNode m_parent;
        private readonly List<SPNavigationNode> m_nodes = new List<SPNavigationNode>();

        internal SPNavigationNodeCollection(SPNavigation navigation, SPNavigationNode parent)
        {
            m_navigation = navigation;
            m_parent = parent;
        }

        public SPNavigation Navigation
        {
            get { return m_navigation; }
        }

        public SPNavigationNode Parent
        {
            get { return m_parent; }
        }

        public int Count
        {
            get { return m_nodes.Count; }
        }

        public SPNavigationNode this[int index]
        {
            get { return m_nodes[index]; }
        }

        /// <summary>
        /// Adds the node after previousNode (first when previousNode is null).
        /// </summary>
        public SPNavigationNode Add(SPNavigationNode node, SPNavigationNode previousNode)
        {
            if (previousNode == null)
            {
                return Insert(0, node, 0);
            }
            int index = m_nodes.IndexOf(previousNode);
            if (index < 0)
            {
                throw new ArgumentException("The previous node is not in this collection.", "previousNode");
            }
            return Insert(index + 1, node, 0);
        }

        public SPNavigationNode AddAsFirst(SPNavigationNode node)
        {
            return Insert(0, node, 0);
        }

        public SPNavigationNode AddAsLast(SPNavigationNode node)
        {
            return Insert(m_nodes.Count, node, 0);
        }

        internal SPNavigationNode AddAsLast(SPNavigationNode node, int id)
        {
            return Insert(m_nodes.Count, node, id);
        }

        public void Delete(SPNavigationNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (m_nodes.Remove(node))
            {
                node.Detach();
            }
        }

        public IEnumerator<SPNavigationNode> GetEnumerator()
        {
            return new List<SPNavigationNode>(m_nodes).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private SPNavigationNode Insert(int index, SPNavigationNode node, int id)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (node.Navigation != null)
            {
                throw new SPException("The navigation node is already in a navigation.");
            }
            m_nodes.Insert(index, node);
            node.Attach(this, id != 0 ? id : m_navigation.NextNodeId());
            return node;
        }
    }
}
