// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
// It reads .docx through DocumentFormat.OpenXml (DocxReader.cs); .doc and .rtf are not read.
using System;
using System.Collections.Generic;
using System.IO;
using Aspose.Words.Saving;

namespace Aspose.Words
{
    /// <summary>
    /// A Word document: sections, each with a body and its headers and footers, and the style collection.
    /// </summary>
    public class Document : CompositeNode
    {
        private readonly StyleCollection m_styles;

        /// <summary>
        /// A blank document: one section whose body holds one empty paragraph, and the style "Normal".
        /// </summary>
        public Document() : base(null)
        {
            OwnerDocument = this;
            m_styles = new StyleCollection();
            m_styles.Add(new Style("Normal", StyleType.Paragraph));
            Section section = new Section(this);
            section.AppendChild(new Body(this));
            section.Body.AppendChild(new Paragraph(this));
            AppendChild(section);
        }

        /// <summary>
        /// Reads a .docx document from the stream.
        /// </summary>
        public Document(Stream stream) : base(null)
        {
            OwnerDocument = this;
            m_styles = new StyleCollection();
            DocxReader.Read(stream, this);
        }

        public override NodeType NodeType
        {
            get { return NodeType.Document; }
        }

        public StyleCollection Styles
        {
            get { return m_styles; }
        }

        public Section FirstSection
        {
            // Throws when the document has no section, where Aspose.Words returns null.
            get { return (Section)GetChildNodes(NodeType.Section, false)[0]; }
        }

        /// <summary>
        /// Imports a node of another document into this one (not yet inserted); see NodeImporter.
        /// </summary>
        public Node ImportNode(Node srcNode, bool isImportChildren, ImportFormatMode importFormatMode)
        {
            return new NodeImporter(srcNode.Document, this, importFormatMode).ImportNode(srcNode, isImportChildren);
        }

        /// <summary>
        /// Saves the document; only HtmlSaveOptions (XHTML) are supported.
        /// </summary>
        public void Save(string fileName, SaveOptions saveOptions)
        {
            HtmlSaveOptions html = saveOptions as HtmlSaveOptions;
            if (html == null)
                throw new NotSupportedException("This replacement of Aspose.Words saves HTML only.");
            new HtmlWriter(this, html, fileName).Write();
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            throw new InvalidOperationException("A document cannot be imported into another document.");
        }
    }

    public class Section : CompositeNode
    {
        internal Section(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType
        {
            get { return NodeType.Section; }
        }

        public Body Body
        {
            get { return (Body)Children.Find(n => n is Body); }
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            return new Section(doc);
        }
    }

    public class Body : CompositeNode
    {
        internal Body(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType
        {
            get { return NodeType.Body; }
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            return new Body(doc);
        }
    }

    public class HeaderFooter : CompositeNode
    {
        internal HeaderFooter(Document doc, bool isHeader) : base(doc)
        {
            IsHeader = isHeader;
        }

        public bool IsHeader { get; private set; }

        public override NodeType NodeType
        {
            get { return NodeType.HeaderFooter; }
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            return new HeaderFooter(doc, IsHeader);
        }
    }

    public class Paragraph : CompositeNode
    {
        private readonly ParagraphFormat m_format = new ParagraphFormat();

        internal Paragraph(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType
        {
            get { return NodeType.Paragraph; }
        }

        public ParagraphFormat ParagraphFormat
        {
            get { return m_format; }
        }

        public override string GetText()
        {
            return base.GetText() + "\r";
        }

        internal override CompositeNode CreateEmpty(Document doc)
        {
            Paragraph copy = new Paragraph(doc);
            copy.ParagraphFormat.StyleName = ParagraphFormat.StyleName;
            return copy;
        }
    }

    public class ParagraphFormat
    {
        private string m_styleName = "Normal";

        /// <summary>
        /// The name of the paragraph's style.
        /// </summary>
        public string StyleName
        {
            get { return m_styleName; }
            set { m_styleName = value; }
        }
    }

    /// <summary>
    /// A run of text (a page break is "\f", a line break "\v", a tab "\t").
    /// </summary>
    public class Run : Node
    {
        internal Run(Document doc, string text) : base(doc)
        {
            Text = text;
        }

        public string Text { get; set; }

        public override NodeType NodeType
        {
            get { return NodeType.Run; }
        }

        public override string GetText()
        {
            return Text;
        }

        internal override Node CloneTo(Document doc, bool deep)
        {
            return new Run(doc, Text);
        }
    }
}
