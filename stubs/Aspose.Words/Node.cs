// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Aspose.Words
{
    /// <summary>
    /// Ten node types numbered from zero, without Any; Aspose.Words defines many more, numbers them
    /// differently, and has Any, which makes GetChildNodes match every node.
    /// </summary>
    public enum NodeType
    {
        Document,
        Section,
        Body,
        HeaderFooter,
        Table,
        Row,
        Cell,
        Paragraph,
        Run,
        Shape
    }

    /// <summary>
    /// A node of the document tree; every node belongs to one document, attached or not.
    /// </summary>
    public abstract class Node
    {
        internal Document OwnerDocument;

        protected Node(Document doc)
        {
            OwnerDocument = doc;
        }

        public abstract NodeType NodeType { get; }

        public CompositeNode ParentNode { get; internal set; }

        public virtual Document Document
        {
            get { return OwnerDocument; }
        }

        public Node NextSibling
        {
            get
            {
                if (ParentNode == null)
                    return null;
                int index = ParentNode.Children.IndexOf(this) + 1;
                return index < ParentNode.Children.Count ? ParentNode.Children[index] : null;
            }
        }

        public void Remove()
        {
            if (ParentNode != null)
                ParentNode.RemoveChild(this);
        }

        /// <summary>
        /// The text of the node; a paragraph ends with '\r', a page break is '\f'.
        /// </summary>
        public virtual string GetText()
        {
            return string.Empty;
        }

        internal abstract Node CloneTo(Document doc, bool deep);
    }

    public abstract class CompositeNode : Node
    {
        internal readonly List<Node> Children = new List<Node>();

        protected CompositeNode(Document doc) : base(doc)
        {
        }

        public Node FirstChild
        {
            get { return Children.Count > 0 ? Children[0] : null; }
        }

        public Node LastChild
        {
            get { return Children.Count > 0 ? Children[Children.Count - 1] : null; }
        }

        public NodeCollection ChildNodes
        {
            get { return new NodeCollection(Children); }
        }

        public Node AppendChild(Node newChild)
        {
            return InsertBefore(newChild, null);
        }

        /// <summary>
        /// No check of which document newChild belongs to here, unlike Aspose.Words, which throws
        /// ArgumentException for a node created from a different document.
        /// </summary>
        public Node InsertBefore(Node newChild, Node refChild)
        {
            newChild.Remove();
            int index = refChild == null ? Children.Count : Children.IndexOf(refChild);
            Children.Insert(index, newChild);
            newChild.ParentNode = this;
            return newChild;
        }

        public Node RemoveChild(Node oldChild)
        {
            Children.Remove(oldChild);
            oldChild.ParentNode = null;
            return oldChild;
        }

        public void RemoveAllChildren()
        {
            foreach (Node child in Children)
                child.ParentNode = null;
            Children.Clear();
        }

        /// <summary>
        /// The children of the given type, in document order; with isDeep all descendants.
        /// </summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            List<Node> found = new List<Node>();
            Collect(this, nodeType, isDeep, found);
            return new NodeCollection(found);
        }

        private static void Collect(CompositeNode parent, NodeType nodeType, bool isDeep, List<Node> found)
        {
            foreach (Node child in parent.Children)
            {
                if (child.NodeType == nodeType)
                    found.Add(child);
                if (isDeep && child is CompositeNode)
                    Collect((CompositeNode)child, nodeType, true, found);
            }
        }

        public override string GetText()
        {
            StringBuilder text = new StringBuilder();
            foreach (Node child in Children)
                text.Append(child.GetText());
            return text.ToString();
        }

        internal abstract CompositeNode CreateEmpty(Document doc);

        internal override Node CloneTo(Document doc, bool deep)
        {
            CompositeNode copy = CreateEmpty(doc);
            if (deep)
            {
                foreach (Node child in Children)
                    copy.AppendChild(child.CloneTo(doc, true));
            }
            return copy;
        }
    }

    /// <summary>
    /// The nodes found at the time of the call.
    /// </summary>
    public class NodeCollection : IEnumerable
    {
        private readonly List<Node> m_nodes;

        internal NodeCollection(List<Node> nodes)
        {
            // Unlike Aspose.Words, whose NodeCollection is live, this copy keeps later insertions
            // and removals among the children out of the collection.
            m_nodes = new List<Node>(nodes);
        }

        public int Count
        {
            get { return m_nodes.Count; }
        }

        public Node this[int index]
        {
            get { return m_nodes[index < 0 ? m_nodes.Count + index : index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_nodes.GetEnumerator();
        }
    }
}
