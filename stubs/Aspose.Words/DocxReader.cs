// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
// Reads a .docx through DocumentFormat.OpenXml into the node tree; .doc and .rtf are refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    internal sealed class DocxReader
    {
        private readonly Document m_doc;
        private readonly Dictionary<string, string> m_styleNames = new Dictionary<string, string>();
        private string m_defaultStyle = "Normal";

        private DocxReader(Document doc)
        {
            m_doc = doc;
        }

        internal static void Read(Stream stream, Document doc)
        {
            byte[] signature = new byte[2];
            long start = stream.Position;
            // Any stream that does not start with the ZIP signature is refused with
            // NotSupportedException, where Aspose.Words detects and loads .doc and .rtf too. The
            // stream is rewound so OpenXml reads from the same start.
            if (stream.Read(signature, 0, 2) < 2 || signature[0] != 'P' || signature[1] != 'K')
                throw new NotSupportedException("Only .docx documents are read by this replacement of Aspose.Words (.doc and .rtf are not).");
            stream.Position = start;
            using (WordprocessingDocument word = WordprocessingDocument.Open(stream, false))
            {
                new DocxReader(doc).ReadDocument(word.MainDocumentPart);
            }
        }

        private void ReadDocument(MainDocumentPart main)
        {
            ReadStyles(main.StyleDefinitionsPart);
            Section section = null;
            foreach (OpenXmlElement element in main.Document.Body.ChildElements)
            {
                W.SectionProperties sectPr = element as W.SectionProperties;
                if (section == null)
                {
                    section = NewSection();
                }
                if (sectPr == null)
                {
                    ReadBlock(element, main, section.Body);
                    sectPr = element.GetFirstChild<W.ParagraphProperties>()?.GetFirstChild<W.SectionProperties>();
                }
                if (sectPr != null)
                {
                    EndSection(section, sectPr, main);
                    section = null;
                }
            }
            if (section != null)
                EndSection(section, null, main);
        }

        private Section NewSection()
        {
            Section section = new Section(m_doc);
            section.AppendChild(new Body(m_doc));
            return section;
        }

        /// <summary>
        /// Adds the section with its default header and footer (placed before the body) to the document.
        /// </summary>
        private void EndSection(Section section, W.SectionProperties sectPr, MainDocumentPart main)
        {
            if (sectPr != null)
            {
                foreach (W.HeaderFooterReferenceType reference in sectPr.Elements<W.HeaderFooterReferenceType>())
                {
                    // Only default headers and footers are kept and first-page and even-page ones
                    // are skipped, while Aspose.Words loads every header and footer type of a
                    // section.
                    if (reference.Type != null && reference.Type.Value != W.HeaderFooterValues.Default)
                        continue;
                    OpenXmlPart part = main.GetPartById(reference.Id);
                    HeaderFooter headerFooter = new HeaderFooter(m_doc, reference is W.HeaderReference);
                    foreach (OpenXmlElement element in part.RootElement.ChildElements)
                        ReadBlock(element, part, headerFooter);
                    section.InsertBefore(headerFooter, section.Body);
                }
            }
            m_doc.AppendChild(section);
        }

        private void ReadStyles(StyleDefinitionsPart part)
        {
            List<KeyValuePair<Style, string>> links = new List<KeyValuePair<Style, string>>();
            if (part != null && part.Styles != null)
            {
                foreach (W.Style wStyle in part.Styles.Elements<W.Style>())
                {
                    string id = wStyle.StyleId;
                    string name = wStyle.StyleName != null ? wStyle.StyleName.Val.Value : id;
                    // Word keeps its built-in names in lower case ("heading 1") and shows them capitalized.
                    name = char.ToUpperInvariant(name[0]) + name.Substring(1);
                    m_styleNames[id] = name;
                    Style style = new Style(name, ReadStyleType(wStyle));
                    style.Css = ReadCss(wStyle.StyleRunProperties, wStyle.StyleParagraphProperties);
                    m_doc.Styles.Add(style);
                    if (wStyle.LinkedStyle != null)
                        links.Add(new KeyValuePair<Style, string>(style, wStyle.LinkedStyle.Val));
                    if (style.Type == StyleType.Paragraph && wStyle.Default != null && wStyle.Default.Value)
                        m_defaultStyle = name;
                }
            }
            foreach (KeyValuePair<Style, string> link in links)
                link.Key.LinkedStyleName = StyleName(link.Value);
            if (m_doc.Styles[m_defaultStyle] == null)
                m_doc.Styles.Add(new Style(m_defaultStyle, StyleType.Paragraph));
        }

        private static StyleType ReadStyleType(W.Style wStyle)
        {
            if (wStyle.Type == null || wStyle.Type.Value == W.StyleValues.Paragraph)
                return StyleType.Paragraph;
            if (wStyle.Type.Value == W.StyleValues.Character)
                return StyleType.Character;
            return wStyle.Type.Value == W.StyleValues.Table ? StyleType.Table : StyleType.List;
        }

        private static string ReadCss(W.StyleRunProperties run, W.StyleParagraphProperties paragraph)
        {
            StringBuilder css = new StringBuilder();
            if (run != null)
            {
                if (run.Bold != null && (run.Bold.Val == null || run.Bold.Val.Value))
                    css.Append("font-weight:bold;");
                if (run.Italic != null && (run.Italic.Val == null || run.Italic.Val.Value))
                    css.Append("font-style:italic;");
                if (run.FontSize != null)
                    css.AppendFormat(CultureInfo.InvariantCulture, "font-size:{0}pt;", double.Parse(run.FontSize.Val.Value, CultureInfo.InvariantCulture) / 2);
                if (run.Color != null && run.Color.Val != null && run.Color.Val.Value != "auto")
                    css.AppendFormat("color:#{0};", run.Color.Val.Value);
            }
            if (paragraph != null && paragraph.Justification != null)
                css.AppendFormat("text-align:{0};", paragraph.Justification.Val.ToString() == "center" ? "center" : paragraph.Justification.Val.ToString() == "right" ? "right" : "left");
            return css.ToString();
        }

        private string StyleName(string id)
        {
            string name;
            return id != null && m_styleNames.TryGetValue(id, out name) ? name : (id ?? m_defaultStyle);
        }

        private void ReadBlock(OpenXmlElement element, OpenXmlPart part, CompositeNode parent)
        {
            if (element is W.Paragraph)
            {
                parent.AppendChild(ReadParagraph((W.Paragraph)element, part));
            }
            else if (element is W.Table)
            {
                Table table = new Table(m_doc);
                foreach (W.TableRow wRow in element.Elements<W.TableRow>())
                {
                    Row row = new Row(m_doc);
                    foreach (W.TableCell wCell in wRow.Elements<W.TableCell>())
                    {
                        Cell cell = new Cell(m_doc);
                        foreach (OpenXmlElement child in wCell.ChildElements)
                            ReadBlock(child, part, cell);
                        row.AppendChild(cell);
                    }
                    table.AppendChild(row);
                }
                parent.AppendChild(table);
            }
            else if (element is W.SdtBlock)
            {
                W.SdtContentBlock content = ((W.SdtBlock)element).SdtContentBlock;
                if (content != null)
                {
                    foreach (OpenXmlElement child in content.ChildElements)
                        ReadBlock(child, part, parent);
                }
            }
        }

        private Paragraph ReadParagraph(W.Paragraph wParagraph, OpenXmlPart part)
        {
            Paragraph paragraph = new Paragraph(m_doc);
            W.ParagraphStyleId styleId = wParagraph.ParagraphProperties?.ParagraphStyleId;
            paragraph.ParagraphFormat.StyleName = styleId != null ? StyleName(styleId.Val) : m_defaultStyle;
            foreach (W.Run wRun in wParagraph.Descendants<W.Run>())
            {
                if (wRun.Ancestors<W.Paragraph>().First() != wParagraph)
                    continue;
                StringBuilder text = new StringBuilder();
                foreach (OpenXmlElement child in wRun.ChildElements)
                {
                    if (child is W.Text)
                        text.Append(child.InnerText);
                    else if (child is W.TabChar)
                        text.Append('\t');
                    else if (child is W.Break)
                        text.Append(((W.Break)child).Type != null && ((W.Break)child).Type.Value == W.BreakValues.Page ? '\f' : '\v');
                    else if (child is W.CarriageReturn)
                        text.Append('\v');
                    else if (child is W.Drawing || child is W.Picture)
                    {
                        FlushRun(paragraph, text);
                        Shape shape = ReadImage(child, part);
                        if (shape != null)
                            paragraph.AppendChild(shape);
                    }
                }
                FlushRun(paragraph, text);
            }
            return paragraph;
        }

        private void FlushRun(Paragraph paragraph, StringBuilder text)
        {
            if (text.Length > 0)
                paragraph.AppendChild(new Run(m_doc, text.ToString()));
            text.Length = 0;
        }

        /// <summary>
        /// The picture of a drawing (a:blip r:embed) or of a VML picture (v:imagedata r:id).
        /// </summary>
        private Shape ReadImage(OpenXmlElement element, OpenXmlPart part)
        {
            string relId = element.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Select(b => (string)b.Embed).FirstOrDefault()
                ?? element.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Select(i => (string)i.RelationshipId).FirstOrDefault();
            if (relId == null)
                return null;
            ImagePart image = part.GetPartById(relId) as ImagePart;
            if (image == null)
                return null;
            using (Stream data = image.GetStream())
            using (MemoryStream bytes = new MemoryStream())
            {
                data.CopyTo(bytes);
                string extension = image.ContentType.Substring(image.ContentType.IndexOf('/') + 1).Replace("x-", "");
                return new Shape(m_doc, bytes.ToArray(), extension);
            }
        }
    }
}
