// Small working replacement for Aspose.Words (a paid product that can't be had here): only the members BrineRia.SharePointExtensions.Wiki calls.
// Writes the node tree as XHTML: a div per section, a p per paragraph (class: its style name, spaces and other
// characters outside [A-Za-z0-9_-] as '_'), tables, and img elements for the pictures saved beside it.
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;

namespace Aspose.Words.Saving
{
    internal sealed class HtmlWriter
    {
        private readonly Document m_doc;
        private readonly HtmlSaveOptions m_options;
        private readonly string m_fileName;
        private readonly string m_baseName;
        private readonly string m_imagesFolder;
        private XmlWriter m_writer;
        private int m_imageCount;

        internal HtmlWriter(Document doc, HtmlSaveOptions options, string fileName)
        {
            m_doc = doc;
            m_options = options;
            m_fileName = Path.GetFullPath(fileName);
            m_baseName = Path.GetFileNameWithoutExtension(fileName);
            m_imagesFolder = string.IsNullOrEmpty(options.ImagesFolder) ? Path.GetDirectoryName(m_fileName) : options.ImagesFolder;
        }

        internal static string CssClass(string styleName)
        {
            return Regex.Replace(styleName, "[^A-Za-z0-9_-]", "_");
        }

        internal void Write()
        {
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using (m_writer = XmlWriter.Create(m_fileName, settings))
            {
                m_writer.WriteStartElement("html");
                m_writer.WriteStartElement("head");
                m_writer.WriteStartElement("title");
                m_writer.WriteString(m_baseName);
                m_writer.WriteEndElement();
                WriteStyleSheet();
                m_writer.WriteEndElement();
                m_writer.WriteStartElement("body");
                foreach (Section section in m_doc.GetChildNodes(NodeType.Section, false))
                {
                    m_writer.WriteStartElement("div");
                    foreach (HeaderFooter header in section.GetChildNodes(NodeType.HeaderFooter, false).OfType<HeaderFooter>().Where(h => h.IsHeader))
                        WriteContainer("div", header);
                    if (section.Body != null)
                        WriteChildren(section.Body);
                    foreach (HeaderFooter footer in section.GetChildNodes(NodeType.HeaderFooter, false).OfType<HeaderFooter>().Where(h => !h.IsHeader))
                        WriteContainer("div", footer);
                    m_writer.WriteFullEndElement();
                }
                m_writer.WriteFullEndElement();
                m_writer.WriteEndElement();
            }
        }

        private void WriteStyleSheet()
        {
            if (m_options.CssStyleSheetType == CssStyleSheetType.Internal)
                return;
            StringBuilder css = new StringBuilder();
            foreach (Style style in m_doc.Styles.Where(s => s.Type == StyleType.Paragraph && s.Css.Length > 0))
                css.AppendFormat(".{0} {{ {1} }}\n", CssClass(style.Name), style.Css);
            if (m_options.CssStyleSheetType == CssStyleSheetType.Embedded)
            {
                m_writer.WriteStartElement("style");
                m_writer.WriteAttributeString("type", "text/css");
                m_writer.WriteString(css.ToString());
                m_writer.WriteFullEndElement();
            }
            else
            {
                string cssName = m_baseName + ".css";
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(m_fileName), cssName), css.ToString());
                m_writer.WriteStartElement("link");
                m_writer.WriteAttributeString("href", cssName);
                m_writer.WriteAttributeString("type", "text/css");
                m_writer.WriteAttributeString("rel", "stylesheet");
                m_writer.WriteEndElement();
            }
        }

        private void WriteContainer(string element, CompositeNode node)
        {
            m_writer.WriteStartElement(element);
            WriteChildren(node);
            m_writer.WriteFullEndElement();
        }

        private void WriteChildren(CompositeNode node)
        {
            foreach (Node child in node.ChildNodes)
            {
                if (child is Paragraph)
                    WriteParagraph((Paragraph)child);
                else if (child is Table)
                    WriteContainer("table", (Table)child);
                else if (child is Row)
                    WriteContainer("tr", (Row)child);
                else if (child is Cell)
                    WriteContainer("td", (Cell)child);
            }
        }

        private void WriteParagraph(Paragraph paragraph)
        {
            string styleName = paragraph.ParagraphFormat.StyleName;
            m_writer.WriteStartElement("p");
            m_writer.WriteAttributeString("class", CssClass(styleName));
            Style style = m_doc.Styles[styleName];
            if (m_options.CssStyleSheetType == CssStyleSheetType.Internal && style != null && style.Css.Length > 0)
                m_writer.WriteAttributeString("style", style.Css);
            foreach (Node child in paragraph.ChildNodes)
            {
                if (child is Run)
                    WriteText(((Run)child).Text);
                else if (child is Shape)
                    WriteImage((Shape)child);
            }
            m_writer.WriteFullEndElement();
        }

        private void WriteText(string text)
        {
            // A page break (\f) is dropped in this stub, while Aspose.Words writes it to HTML as a
            // br element with a page-break CSS style.
            string[] lines = text.Replace("\f", "").Split('\v');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    m_writer.WriteStartElement("br");
                    m_writer.WriteEndElement();
                }
                m_writer.WriteString(lines[i]);
            }
        }

        /// <summary>
        /// Writes the picture as {html name}.{NNN}.{format} (or the name the callback gives) into the images folder.
        /// </summary>
        private void WriteImage(Shape shape)
        {
            m_imageCount++;
            ImageSavingArgs args = new ImageSavingArgs(string.Format("{0}.{1:000}.{2}", m_baseName, m_imageCount, shape.Extension));
            if (m_options.ImageSavingCallback != null)
                m_options.ImageSavingCallback.ImageSaving(args);
            Directory.CreateDirectory(m_imagesFolder);
            string path = Path.Combine(m_imagesFolder, args.ImageFileName);
            File.WriteAllBytes(path, shape.ImageBytes);
            m_writer.WriteStartElement("img");
            m_writer.WriteAttributeString("src", string.IsNullOrEmpty(m_options.ImagesFolder) ? args.ImageFileName : path);
            m_writer.WriteAttributeString("alt", string.Empty);
            m_writer.WriteEndElement();
        }
    }
}
