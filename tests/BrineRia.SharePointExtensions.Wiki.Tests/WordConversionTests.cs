/*
 * Builds a small .docx in memory with Open XML, runs it through Word2WikiImporter under different
 * split and strip settings, and checks the XHTML that each resulting part becomes. Convert applies
 * the per-part steps in a fixed order: remove the cover (first part only), strip header and
 * footer, remove the table of contents, render XHTML, strip image paths, then clean styles against
 * the mappings. Each test instance owns a temporary folder, created in the constructor and deleted
 * with its contents in Dispose, and the stylesheet and saved images land there. The page tests
 * also use Sample to write the uploaded file.
 */
namespace BrineRia.SharePointExtensions.Wiki.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using Aspose.Words.Saving;
    using BrineRia.SharePointExtensions.Wiki.Import.Word;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Wordprocessing;
    using Xunit;
    using A = DocumentFormat.OpenXml.Drawing;
    using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
    using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
    using AsposeDocument = Aspose.Words.Document;

    /// <summary>
    /// The conversion of a .docx into wiki page parts, joined as ImportPage joins it.
    /// </summary>
    public class WordConversionTests : IDisposable
    {
        /// <summary>
        /// Picture data: Sample feeds these bytes into the image part, and the image test expects
        /// the saved file to hold exactly them, so the conversion must write the picture through
        /// unchanged.
        /// </summary>
        internal static readonly byte[] ImageBytes = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
        /// <summary>
        /// Random folder under the system temp path, ending in a separator so that a bare file name
        /// can be appended by concatenation, as m_temp + src does in the image test.
        /// </summary>
        private readonly string m_temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a folder of its own.
        /// </summary>
        public WordConversionTests()
        {
            Directory.CreateDirectory(m_temp);
        }

        public void Dispose()
        {
            // Recursive, because the conversion writes stylesheet and image files into the folder.
            Directory.Delete(m_temp, true);
        }

        [Fact]
        public void Split_gives_the_whole_document_or_a_part_per_heading_or_per_section()
        {
            // With nothing stripped, the single part holds everything: cover, contents, both
            // sections and the footer of the second section.
            List<XmlDocument> one = Convert(cfg => cfg.ImportAsOnePage = true);
            Assert.Single(one);
            foreach (string text in new[] { "Cover title", "Contents", "Alpha text", "B2", "Beta", "Last line", "Footer text" })
                Assert.Contains(text, one[0].InnerText);

            // Splitting by title starts a part at each Heading1 paragraph, so the first part runs
            // from the Alpha heading through the table to End of one, and the second from Beta to
            // Last line with no footer text after it.
            List<XmlDocument> byTitle = Convert(cfg => cfg.GenerateFromTitle = true);
            Assert.Equal(2, byTitle.Count);
            Assert.StartsWith("Alpha", byTitle[0].InnerText);
            Assert.Contains("B2", byTitle[0].InnerText);
            Assert.Contains("End of one", byTitle[0].InnerText);
            Assert.DoesNotContain("Beta", byTitle[0].InnerText);
            Assert.StartsWith("Beta", byTitle[1].InnerText);
            Assert.EndsWith("Last line", byTitle[1].InnerText);

            // Splitting by section cuts at the section break carried in endOfOne's properties: the
            // cover stays in the first part, and the footer goes with the second section, whose
            // final SectionProperties references it.
            List<XmlDocument> bySection = Convert(cfg => cfg.GenerateFromSection = true);
            Assert.Equal(2, bySection.Count);
            Assert.Contains("Cover title", bySection[0].InnerText);
            Assert.Contains("End of one", bySection[0].InnerText);
            Assert.DoesNotContain("Last line", bySection[0].InnerText);
            Assert.Contains("Beta", bySection[1].InnerText);
            Assert.Contains("Footer text", bySection[1].InnerText);
        }

        [Fact]
        public void Stripping_removes_the_cover_page_table_of_contents_and_footer_only()
        {
            XmlDocument page = Convert(cfg =>
            {
                cfg.ImportAsOnePage = true;
                cfg.StripCoverpage = true;
                cfg.StripTOC = true;
                cfg.StripHeaderFooter = true;
            }).Single();

            // Only the three stripped pieces go; the body text between them is kept whole, from
            // Alpha to Last line.
            Assert.DoesNotContain("Cover title", page.InnerText);
            Assert.DoesNotContain("Contents", page.InnerText);
            Assert.DoesNotContain("Footer text", page.InnerText);
            Assert.StartsWith("Alpha", page.InnerText);
            Assert.EndsWith("Last line", page.InnerText);
        }

        [Fact]
        public void Styles_are_cleaned_against_the_mappings()
        {
            // Each Word style name maps to a CSS name: a tag-like name for headings, a class for
            // the quote, and an empty name for Title.
            List<StyleMapping> maps = new List<StyleMapping>
            {
                new StyleMapping { WordStyleName = "Heading 1", CSSName = "<h1>" },
                new StyleMapping { WordStyleName = "Intense Quote", CSSName = "wikiQuote" },
                new StyleMapping { WordStyleName = "Title", CSSName = "" }
            };
            XmlDocument page = Convert(cfg => cfg.ImportAsOnePage = true, maps).Single();

            Assert.Equal(new[] { "Alpha", "Beta" }, page.GetElementsByTagName("h1").Cast<XmlElement>().Select(h => h.InnerText));
            XmlElement quote = (XmlElement)page.SelectSingleNode("//p[@class='wikiQuote']");
            Assert.NotNull(quote.SelectSingleNode("img"));
            // Exactly one element keeps a class attribute, the quote paragraph, so classes of
            // styles without a mapping, such as the TOC styles, must be removed.
            Assert.Equal(1, page.SelectNodes("//*[@class]").Count);
            // Title maps to an empty name, so the cover paragraph ends up with no class at all.
            Assert.Null(page.SelectSingleNode("//p[.='Cover title']/@class"));
        }

        [Fact]
        public void Images_are_saved_in_the_temp_folder_and_referenced_by_file_name()
        {
            // Split by title, the picture belongs to the Beta part, so only the second page holds
            // an img.
            List<XmlDocument> pages = Convert(cfg => cfg.GenerateFromTitle = true);

            Assert.Empty(pages[0].GetElementsByTagName("img"));
            string src = ((XmlElement)pages[1].GetElementsByTagName("img")[0]).GetAttribute("src");
            // After StripImagePaths the src is a bare file name; joined to m_temp it must name a
            // file holding exactly ImageBytes.
            Assert.DoesNotContain(Path.DirectorySeparatorChar.ToString(), src);
            Assert.EndsWith(".jpg", src);
            Assert.Equal(ImageBytes, File.ReadAllBytes(m_temp + src));
        }

        /// <summary>
        /// Imports the sample as ImportPage.MakeImport does and gives the XHTML of each part.
        /// </summary>
        private List<XmlDocument> Convert(Action<WordImportConfig> configure, List<StyleMapping> maps = null)
        {
            // External CSS and an images folder of m_temp keep every written file in the test's
            // folder; the image callback is the import page's own handler, so saved names follow
            // its rules.
            HtmlSaveOptions saveOptions = new HtmlSaveOptions();
            saveOptions.CssStyleSheetType = CssStyleSheetType.External;
            saveOptions.ImagesFolder = m_temp;
            saveOptions.ImageSavingCallback = new ImportPage.HandleImageSaving();
            // A fresh stream over a new Sample on every call, so each import reads from the start.
            WordImportConfig cfg = new WordImportConfig { WordDocument = new MemoryStream(Sample()), TempDir = m_temp, DocumentSaveOptions = saveOptions };
            // Runs after the defaults, so each test only sets its split mode, strip flags and so
            // on.
            configure(cfg);
            List<XmlDocument> pages = new List<XmlDocument>();
            Word2WikiImporter importer = new Word2WikiImporter(cfg);
            importer.DoImport();
            // One XmlDocument per target document, in the importer's order.
            for (int i = 0; i < importer.TargetDocuments.Count; i++)
            {
                AsposeDocument d = importer.TargetDocuments[i];
                // Only the first part can hold the cover page; ref lets RemoveCoverpage hand back
                // a different document, which the later steps then use.
                if (cfg.StripCoverpage && i == 0)
                    AsposeHelper.RemoveCoverpage(ref d);
                if (cfg.StripHeaderFooter)
                    AsposeHelper.StripFooterHeader(d);
                if (cfg.StripTOC)
                    AsposeHelper.RemoveTableOfContents(d, 0);
                XmlDocument xmlDoc = new XmlDocument();
                // Renders the part as XHTML in m_temp and loads it, so the steps after it work on
                // XML rather than on the Word model.
                xmlDoc.Load(AsposeHelper.CreateXHtmlFromDocument(d, cfg.XmlDeclaration, saveOptions, m_temp, i + 1));
                AsposeHelper.StripImagePaths(xmlDoc);
                // A null mapping list becomes an empty one, so CleanStyles always gets a list.
                AsposeHelper.CleanStyles(xmlDoc, maps ?? new List<StyleMapping>());
                pages.Add(xmlDoc);
            }
            return pages;
        }

        /// <summary>
        /// A cover page, a table of contents, two headings (one per section) with text, a table and a picture,
        /// and a footer in the second section.
        /// </summary>
        internal static byte[] Sample()
        {
            // The stream is not disposed: disposing the WordprocessingDocument saves the package
            // into it, and ToArray then reads the finished bytes.
            MemoryStream stream = new MemoryStream();
            using (WordprocessingDocument word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                MainDocumentPart main = word.AddMainDocumentPart();
                // Paragraphs refer to styles by id, while mappings and Word see the names, e.g. id
                // IntenseQuote is named Intense Quote; Normal alone is the default.
                main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
                    ParagraphStyle("Normal", "Normal", true), ParagraphStyle("Title", "Title", false), ParagraphStyle("Heading1", "heading 1", false),
                    ParagraphStyle("TOCHeading", "TOC Heading", false), ParagraphStyle("TOC1", "toc 1", false), ParagraphStyle("IntenseQuote", "Intense Quote", false));
                // Added before the picture paragraph so that GetIdOfPart can supply the
                // relationship id for the Blip.
                ImagePart image = main.AddImagePart(ImagePartType.Jpeg);
                image.FeedData(new MemoryStream(ImageBytes));
                // Created here but referenced only by the body's final SectionProperties, so it
                // belongs to the second section alone.
                FooterPart footer = main.AddNewPart<FooterPart>();
                footer.Footer = new Footer(Para(null, "Footer text"));
                Paragraph endOfOne = Para(null, "End of one");
                // A paragraph whose properties hold SectionProperties ends the first section; Open
                // XML wants properties first, hence PrependChild after Para has added the run.
                endOfOne.PrependChild(new ParagraphProperties(new SectionProperties()));
                Paragraph picture = Para("IntenseQuote", null);
                // Inline drawing whose GraphicData URI marks it as a picture, with the Blip
                // embedding the image part by relationship id.
                picture.AppendChild(new Run(new Drawing(new DW.Inline(new A.Graphic(new A.GraphicData(
                    new PIC.Picture(new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(image) }))) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })))));
                // Body order: cover title, page break, contents heading with two entries, section
                // one (Alpha heading, text, 2x2 table, End of one), section two (Beta heading,
                // picture, Last line), then the final section properties with the footer.
                main.Document = new Document(new Body(
                    Para("Title", "Cover title"), new Paragraph(new Run(new Break { Type = BreakValues.Page })),
                    Para("TOCHeading", "Contents"), Para("TOC1", "Alpha"), Para("TOC1", "Beta"),
                    Para("Heading1", "Alpha"), Para(null, "Alpha text"),
                    new Table(Row("A1", "B1"), Row("A2", "B2")),
                    endOfOne,
                    Para("Heading1", "Beta"), picture, Para(null, "Last line"),
                    new SectionProperties(new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footer) })));
            }
            return stream.ToArray();
        }

        private static Style ParagraphStyle(string id, string name, bool isDefault)
        {
            // Default is written only for true; null leaves the attribute out.
            return new Style(new StyleName { Val = name }) { Type = StyleValues.Paragraph, StyleId = id, Default = isDefault ? OnOffValue.FromBoolean(true) : null };
        }

        private static Paragraph Para(string styleId, string text)
        {
            Paragraph paragraph = new Paragraph();
            // A null style id adds no properties, and a null text adds no run, which the picture
            // paragraph relies on before its drawing run is appended.
            if (styleId != null)
                paragraph.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = styleId }));
            if (text != null)
                paragraph.AppendChild(new Run(new Text(text)));
            return paragraph;
        }

        private static TableRow Row(params string[] cells)
        {
            // Each cell value becomes a cell with one unstyled paragraph.
            return new TableRow(cells.Select(c => new TableCell(Para(null, c))));
        }
    }
}
