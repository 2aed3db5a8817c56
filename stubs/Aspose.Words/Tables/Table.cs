// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
namespace Aspose.Words.Tables
{
    public class Table : CompositeNode
    {
        internal Table(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType
        {
            get { return NodeType.Table; }
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            return new Table(doc);
        }
    }

    public class Row : CompositeNode
    {
        internal Row(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType
        {
            get { return NodeType.Row; }
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            return new Row(doc);
        }
    }

    public class Cell : CompositeNode
    {
        internal Cell(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType
        {
            get { return NodeType.Cell; }
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            return new Cell(doc);
        }
    }
}
