using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Aspose.Words;
using Aspose.Words.Saving;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    /// <summary>
    /// Helpers on the Aspose document tree and on the XHTML that is saved from it
    /// </summary>
    public static class AsposeHelper
    {
        /// <summary>
        /// All paragraphs of the document in the given style, in document order
        /// </summary>
        public static ArrayList ParagraphsByStyleName(Document doc, string styleName)
        {
            ArrayList list = new ArrayList();
            foreach (Paragraph paragraph in doc.GetChildNodes(NodeType.Paragraph, true))
            {
                // The style name comparison is exact and case sensitive.
                if (paragraph.ParagraphFormat.StyleName == styleName)
                    list.Add(paragraph);
            }
            return list;
        }

        /// <summary>
        /// The body level nodes (paragraphs, tables) from the one holding start up to the one holding end,
        /// across sections; the end node is taken only when inclusive.
        /// A start outside the bodies (in a header or footer) starts at the first body node.
        /// </summary>
        public static ArrayList ExtractContent(Node start, Node end, bool inclusive)
        {
            ArrayList nodes = new ArrayList();
            Node last = BodyLevel(end);
            // If end is not inside a body, last is null and collection runs to the end of the
            // document. The same happens when end comes before start.
            Node current = BodyLevel(start) ?? NextBlock(start.Document, null);
            while (current != null)
            {
                if (current == last)
                {
                    if (inclusive)
                        nodes.Add(current);
                    break;
                }
                nodes.Add(current);
                current = NextBlock(current.Document, current);
            }
            return nodes;
        }

        private static Node BodyLevel(Node node)
        {
            // Climbs until the parent is a Body. Nodes in headers or footers climb past the root
            // and give null.
            while (node != null && !(node.ParentNode is Body))
                node = node.ParentNode;
            return node;
        }

        /// <summary>
        /// The body level node after current (or the first one), going on into the next sections' bodies
        /// </summary>
        private static Node NextBlock(Document doc, Node current)
        {
            // Takes the next sibling first. At the end of a body it moves to the first child of
            // the next section whose body is not empty, and a null current gives the first body
            // node of the document.
            if (current != null && current.NextSibling != null)
                return current.NextSibling;
            bool passed = current == null;
            foreach (Section section in doc.GetChildNodes(NodeType.Section, false))
            {
                if (passed && section.Body != null && section.Body.FirstChild != null)
                    return section.Body.FirstChild;
                if (current != null && section.Body == current.ParentNode)
                    passed = true;
            }
            return null;
        }

        /// <summary>
        /// Copies all styles of the source collection into the destination
        /// </summary>
        public static void CopyStyles(StyleCollection src, StyleCollection dst)
        {
            foreach (Style style in src)
                dst.AddCopy(style);
        }

        /// <summary>
        /// Removes the cover page: the body nodes up to the first page break (or the end of the section
        /// that holds the first text), unless they hold a heading or make the whole document
        /// </summary>
        public static void RemoveCoverpage(ref Document doc)
        {
            List<Node> cover = new List<Node>();
            bool hasText = false;
            foreach (Section section in doc.GetChildNodes(NodeType.Section, false))
            {
                // The cover collects body nodes across sections until a page break or a section
                // end decides it.
                foreach (Node node in section.Body.ChildNodes)
                {
                    cover.Add(node);
                    Paragraph paragraph = node as Paragraph;
                    // A heading before the break means there is no cover page, so nothing is
                    // removed.
                    if (paragraph != null && paragraph.ParagraphFormat.StyleName.StartsWith("Heading", StringComparison.OrdinalIgnoreCase))
                        return;
                    hasText |= node.GetText().Trim().Length > 0;
                    // A page break shows as '\f' in the paragraph text. The paragraph holding it
                    // is removed with the cover.
                    if (paragraph != null && paragraph.GetText().IndexOf('\f') >= 0)
                    {
                        cover.ForEach(n => n.Remove());
                        return;
                    }
                }
                // A section that ends after some text counts as the cover, unless it is the last
                // section. A document without a page break and with only one section therefore
                // stays whole.
                if (hasText && section != doc.LastChild)
                {
                    cover.ForEach(n => n.Remove());
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the index-th table of contents: a run of body paragraphs in TOC styles ("TOC 1", "TOC Heading"...)
        /// </summary>
        public static void RemoveTableOfContents(Document doc, int index)
        {
            List<List<Node>> tables = new List<List<Node>>();
            List<Node> current = null;
            foreach (Section section in doc.GetChildNodes(NodeType.Section, false))
            {
                foreach (Node node in section.Body.ChildNodes)
                {
                    Paragraph paragraph = node as Paragraph;
                    if (paragraph != null && paragraph.ParagraphFormat.StyleName.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
                    {
                        if (current == null)
                            tables.Add(current = new List<Node>());
                        current.Add(node);
                    }
                    else
                    {
                        // Any other node, tables included, ends a run. A section boundary does not
                        // end it, so a table of contents may span sections.
                        current = null;
                    }
                }
            }
            // Index 0 is the first run; an index past the last run removes nothing.
            if (index < tables.Count)
                tables[index].ForEach(n => n.Remove());
        }

        /// <summary>
        /// Removes the headers and footers of all sections
        /// </summary>
        public static void StripFooterHeader(Document doc)
        {
            foreach (Node headerFooter in doc.GetChildNodes(NodeType.HeaderFooter, true))
                headerFooter.Remove();
        }

        /// <summary>
        /// Saves the document as XHTML into the temp folder, named after the folder (one to an import, so its pictures keep
        /// names of their own), and gives the body's content (with an embedded style sheet) as one div element after the xml declaration
        /// </summary>
        public static Stream CreateXHtmlFromDocument(Document doc, string xmlDeclaration, HtmlSaveOptions options, string tempDir, int docNo)
        {
            // The folder name makes the file name; for example a tempDir of "C:\Temp\abc12\" with
            // docNo 3 gives "abc12_3.html". TrimEnd is needed because GetFileName returns empty
            // for a path ending in a separator.
            string file = Path.Combine(tempDir, String.Format("{0}_{1}.html", Path.GetFileName(Path.GetFullPath(tempDir).TrimEnd(Path.DirectorySeparatorChar)), docNo));
            doc.Save(file, options);
            XmlDocument html = new XmlDocument();
            // Loading as XML requires the saved file to be well-formed.
            html.Load(file);
            StringBuilder xhtml = new StringBuilder(xmlDeclaration);
            xhtml.Append("<div>");
            // The style elements are placed first inside the div so the styles travel with the
            // body content.
            foreach (XmlNode style in html.GetElementsByTagName("style"))
                xhtml.Append(style.OuterXml);
            xhtml.Append(html.GetElementsByTagName("body")[0].InnerXml);
            xhtml.Append("</div>");
            // UTF-8 without a byte order mark, so the stream starts with the xml declaration
            // itself. The declaration must therefore not name another encoding.
            return new MemoryStream(new UTF8Encoding(false).GetBytes(xhtml.ToString()));
        }

        /// <summary>
        /// Leaves only the file name in the src of each image
        /// </summary>
        public static void StripImagePaths(XmlDocument doc)
        {
            foreach (XmlElement image in doc.GetElementsByTagName("img"))
            {
                string src = image.GetAttribute("src");
                // With no separator, LastIndexOfAny gives -1 and the src stays unchanged.
                // "img/pic.png" becomes "pic.png".
                image.SetAttribute("src", src.Substring(src.LastIndexOfAny(new char[] { '/', '\\' }) + 1));
            }
        }

        /// <summary>
        /// Maps the class of each element (a Word style name) through the mappings: a CSSName "&lt;tag&gt;" turns the element
        /// into that tag, another CSSName becomes the class; classes without a mapping or CSSName are removed.
        /// </summary>
        /// <returns>what was done, for the log</returns>
        public static string CleanStyles(XmlDocument doc, List<StyleMapping> mappings)
        {
            int mapped = 0;
            int removed = 0;
            // The list is copied first because elements are replaced while the loop runs.
            foreach (XmlElement element in doc.SelectNodes("//*[@class]").OfType<XmlElement>().ToList())
            {
                string cssClass = element.GetAttribute("class");
                // Word names are compared after replacing each character outside A-Z, a-z, 0-9,
                // "_" and "-" with "_", ignoring case. For example "Heading 1" matches class
                // "heading_1", and the first matching mapping wins.
                StyleMapping mapping = mappings.FirstOrDefault(m => !String.IsNullOrEmpty(m.WordStyleName)
                    && String.Equals(Regex.Replace(m.WordStyleName, "[^A-Za-z0-9_-]", "_"), cssClass, StringComparison.OrdinalIgnoreCase));
                string cssName = mapping != null && mapping.CSSName != null ? mapping.CSSName.Trim() : String.Empty;
                if (cssName.StartsWith("<") && cssName.EndsWith(">"))
                {
                    XmlElement renamed = doc.CreateElement(cssName.Trim('<', '>'));
                    // The class is dropped first so the renamed element does not carry the Word
                    // class along.
                    element.RemoveAttribute("class");
                    foreach (XmlAttribute attribute in element.Attributes.OfType<XmlAttribute>().ToList())
                        renamed.Attributes.Append(attribute);
                    while (element.FirstChild != null)
                        renamed.AppendChild(element.FirstChild);
                    element.ParentNode.ReplaceChild(renamed, element);
                    mapped++;
                }
                else if (cssName.Length > 0)
                {
                    element.SetAttribute("class", cssName);
                    mapped++;
                }
                else
                {
                    element.RemoveAttribute("class");
                    removed++;
                }
            }
            return String.Format("{0} styles mapped, {1} removed", mapped, removed);
        }
    }
}
