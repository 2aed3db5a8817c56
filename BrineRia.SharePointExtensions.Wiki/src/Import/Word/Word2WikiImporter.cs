/*
 * Turns a Word document supplied as a stream in WordImportConfig into one or more Aspose.Words
 * documents, one per wiki page, kept in TargetDocuments. DoImport first applies the embedded
 * Aspose license once per process and loads the stream into wordDocument. It then either keeps the
 * whole document or splits it by heading paragraphs or by section, according to the configuration
 * flags. Each split page is a new Document that receives the source styles and deep copies of the
 * source nodes with their formatting. Dispose releases the input stream and tries to remove the
 * temp directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Aspose.Words;
using Aspose.Words.Saving;
using System.Reflection;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Wiki.Import.Word
{
    /// <summary>
    /// Main class of the WordImport
    /// </summary>
    internal sealed class Word2WikiImporter : IDisposable
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(Word2WikiImporter));
        private const String LicenseResourceName = "BrineRia.SharePointExtensions.Wiki.Import.WordImport.Aspose.lic";
        /// <summary>
        /// Static, so a license attempt made by one importer covers all later instances.
        /// </summary>
        private static bool isLicensed = false;

        private WordImportConfig config;
        private Document wordDocument;

        /// <summary>
        /// Configuration object that controls the behavior of the Import
        /// </summary>
        public WordImportConfig Configuration
        {
            get
            {
                // Created on demand; default settings carry no WordDocument, so LoadDocument would
                // then throw.
                if (config == null)
                    config = new WordImportConfig();
                return config;
            }
        }
        /// <summary>
        /// Output objects. One document per page
        /// </summary>
        public List<Document> TargetDocuments { get; private set; }
        /// <summary>
        /// Default constructor
        /// </summary>
        public Word2WikiImporter() { }
        /// <summary>
        /// Initialization with custom config object
        /// </summary>
        /// <param name="cfg"></param>
        public Word2WikiImporter(WordImportConfig cfg) { this.config = cfg; }
        /// <summary>
        /// Does the import of a WordDocument according the configuration
        /// parameters
        /// </summary>
        public void DoImport()
        {
            // The order matters because MakeDocuments reads wordDocument, which LoadDocument sets.
            if(!isLicensed)
                DoLicense();   
            LoadDocument();
            TargetDocuments = MakeDocuments();
        }
        private void DoLicense()
        {
            try
            {
                License lic = new License();
                using(Stream licenseStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LicenseResourceName))
                {
                    lic.SetLicense(licenseStream);
                }
            }
            catch (InvalidOperationException e)
            {
                // A failure reported as InvalidOperationException is only logged: the import
                // continues and the flag below is still set, so the license is not retried. Any
                // other exception propagates and leaves the flag false, so the next DoImport tries
                // again.
                s_log.Warn(String.Format("Could not license Aspose: {0}", e.Message));
            }
            catch (Exception)
            {
                throw;
            }
            isLicensed = true;
        }
        /// <summary>
        /// Splits the input document according the Configuration
        /// </summary>
        /// <returns>List of configured documents</returns>
        private List<Document> MakeDocuments()
        {
            List<Document> pages = new List<Document>();
            // Reads the config field directly; it is non-null here because LoadDocument has
            // already gone through Configuration.
            if (config.ImportAsOnePage)
            {
                pages.Add(wordDocument);
            }
            else
            {
                pages = SplitDocument();
            }
            return pages;
        }

        private List<Document> SplitDocument()
        {
            List<Document> pages = new List<Document>();

            // Title splitting wins when both flags are set, and with neither set the result is an
            // empty list; GenerateFromChapter is not consulted.
            if (Configuration.GenerateFromTitle)
            {
                  pages = SplitByTitle();
            }
            else if (Configuration.GenerateFromSection)
            {
                pages = SplitBySection();
            }

            return pages;
        }

        /// <summary>
        /// Each paragraph in HeadingStyleName starts a page that runs to the next heading
        /// paragraph, and the final page runs to the document's last paragraph. For example,
        /// headings H1, H2 and H3 give the ranges H1 to H2, H2 to H3 and H3 to last, so three
        /// pages, and content before H1 falls in no range.
        /// </summary>
        private List<Document> SplitByTitle()
        {
            List<Document> list = new List<Document>();

            ArrayList titleparagraphs = AsposeHelper.ParagraphsByStyleName(wordDocument, Configuration.HeadingStyleName);
            ArrayList nodes = null;
            NodeCollection allparagraphs = wordDocument.GetChildNodes(NodeType.Paragraph, true);
            Paragraph last = allparagraphs != null && allparagraphs.Count > 0 ? (Paragraph)allparagraphs[allparagraphs.Count - 1] : null;
            // Without any heading paragraph, the whole document becomes one page from its first to
            // its last paragraph; fewer than two paragraphs raise an ArgumentException.
            if (titleparagraphs.Count == 0)
            {
                if (allparagraphs.Count > 1)
                {
                    nodes = AsposeHelper.ExtractContent((Paragraph)allparagraphs[0], last, true);
                    Document doc = GenerateDocument(wordDocument, nodes);
                    list.Add(doc);
                }
                else
                {
                    throw new ArgumentException("No heading style found and document with less than two paragraphs so it cannot be split by title");
                }
            }else
            {
                for (Int32 counter = 0; counter < titleparagraphs.Count; counter++)
                {
                    Node start = (Node)titleparagraphs[counter];
                    Node end = counter < titleparagraphs.Count - 1 ? (Node)titleparagraphs[counter + 1] : last;
                    // Only the final range, which ends at the last paragraph rather than at the
                    // next heading, passes true to ExtractContent.
                    Boolean isLast = end == last;
                    nodes = AsposeHelper.ExtractContent(start, end, isLast);
                    Document doc = GenerateDocument(wordDocument, nodes);
                    list.Add(doc);
                }
            }
            return list;
        }

        private Document CreateDocumentFromNodes(ArrayList nodes)
        {
            Document target = new Document();
            AsposeHelper.CopyStyles(wordDocument.Styles, target.Styles);
            return target;
        }

        /// <summary>
        /// Builds one page: it copies the source styles, empties the first section's body, then
        /// deep-imports each node in list order and appends it with the formatting it had in
        /// srcDoc.
        /// </summary>
        public Document GenerateDocument(Document srcDoc, ArrayList nodes)
        {
            Document doc = new Document();
            AsposeHelper.CopyStyles(wordDocument.Styles, doc.Styles);

            doc.FirstSection.Body.RemoveAllChildren();
            NodeImporter importer = new NodeImporter(srcDoc, doc, ImportFormatMode.KeepSourceFormatting);
            foreach(Node node in nodes)
            {
                Node imports = importer.ImportNode(node, true);
                doc.FirstSection.Body.AppendChild(imports);
            }
            return doc;
        }

        /// <summary>
        /// One page per Section of the source, with each section deep-imported, formatting kept,
        /// into a fresh document that carries the source styles.
        /// </summary>
        private List<Document> SplitBySection()
        {
            List<Document> docs = new List<Document>();
            NodeCollection nodesPerSection = wordDocument.GetChildNodes(NodeType.Section, true);
            int counter = 0;
            foreach (Section sect in nodesPerSection)
            {
                Document target = new Document();
                AsposeHelper.CopyStyles(wordDocument.Styles, target.Styles);
                Aspose.Words.Section newSection = (Aspose.Words.Section)target.ImportNode(sect, true, ImportFormatMode.KeepSourceFormatting);
                target.AppendChild(newSection);
                counter++;
                docs.Add(target);
            }
            return docs;
        }

        /// <summary>
        /// Parses the configured stream into wordDocument; without a stream the import stops with
        /// an ArgumentException.
        /// </summary>
        protected void LoadDocument()
        {
            if (Configuration.WordDocument != null)
            {
                wordDocument = new Document(Configuration.WordDocument);
            }
            else 
            {
                throw new ArgumentException("No Worddocument has been configured");
            }
        }

        /// <summary>
        /// Disposes the configured input stream and deletes TempDir if it exists; any exception is
        /// swallowed, so Dispose never throws. Directory.Delete without the recursive flag removes
        /// only an empty directory.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (Configuration.WordDocument != null)
                    Configuration.WordDocument.Dispose();
                if (Directory.Exists(Configuration.TempDir))
                    Directory.Delete(config.TempDir);
            }
            catch
            {
                return;
            }
        }
    }
}
