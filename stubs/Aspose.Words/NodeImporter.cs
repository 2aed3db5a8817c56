// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
namespace Aspose.Words
{
    public enum ImportFormatMode
    {
        UseDestinationStyles = 0,
        KeepSourceFormatting = 1
    }

    /// <summary>
    /// Copies nodes of one document into another. The paragraph styles that the nodes use come along:
    /// with KeepSourceFormatting the source's style replaces the destination's, else only missing styles are added.
    /// </summary>
    public class NodeImporter
    {
        private readonly Document m_src;
        private readonly Document m_dst;
        private readonly ImportFormatMode m_mode;

        public NodeImporter(Document srcDoc, Document dstDoc, ImportFormatMode importFormatMode)
        {
            m_src = srcDoc;
            m_dst = dstDoc;
            m_mode = importFormatMode;
        }

        public Node ImportNode(Node srcNode, bool isImportChildren)
        {
            Node copy = srcNode.CloneTo(m_dst, isImportChildren);
            CompositeNode composite = copy as CompositeNode;
            if (composite != null)
            {
                ImportStyle(composite as Paragraph);
                foreach (Node paragraph in composite.GetChildNodes(NodeType.Paragraph, true))
                    ImportStyle((Paragraph)paragraph);
            }
            return copy;
        }

        private void ImportStyle(Paragraph paragraph)
        {
            if (paragraph == null)
                return;
            Style style = m_src.Styles[paragraph.ParagraphFormat.StyleName];
            if (style != null && (m_mode == ImportFormatMode.KeepSourceFormatting || m_dst.Styles[style.Name] == null))
                m_dst.Styles.AddCopy(style);
        }
    }
}
