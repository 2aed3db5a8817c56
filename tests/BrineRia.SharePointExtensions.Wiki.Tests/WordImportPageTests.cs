/*
 * Drives the host program end to end through the import and config pages and checks its printed
 * output. Host writes a fresh data folder holding the sample .docx, a copy of it and a text file,
 * puts its path in place of $DATA in every command, and runs all commands in one host process, so
 * later commands see the state the earlier ones left. The closing dump prints files and fields,
 * and Pages collects each WikiField value in order.
 */
namespace BrineRia.SharePointExtensions.Wiki.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>
    /// The import pages as users run them: through the host program's web server, on the web's wiki library "Site Pages".
    /// </summary>
    public class WordImportPageTests
    {
        /// <summary>
        /// Both pages are addressed for the Site Pages library.
        /// </summary>
        private const string Import = "/_layouts/15/ImportPage.aspx?list={ListId:Site Pages}";
        private const string Config = "/_layouts/15/ImportConfig.aspx?list={ListId:Site Pages}";

        [Fact]
        public void W14_an_uploaded_docx_becomes_a_wiki_page_with_its_image_in_the_picture_library()
        {
            // Four imports in turn: no file, a .txt file, Sample with cover and contents stripped,
            // and Second with the defaults.
            string output = Host("post", Import, "btImport=Import",
                "post", Import, "FileUpload1=@$DATA/notes.txt", "btImport=Import",
                "post", Import, "FileUpload1=@$DATA/Sample.docx", "cbStripCover=on", "cbStripTOC=on", "btImport=Import",
                "post", Import, "FileUpload1=@$DATA/Second.docx", "btImport=Import", "dump");

            Assert.Contains("<span id=\"lblMessage\">please specify a file</span>", output);
            Assert.Contains("<span id=\"lblMessage\">File extension '.txt' is not a valid word document extension</span>", output);
            Assert.Contains("<span id=\"lblMessage\">Import has succeeded.</span>", output);
            // The page is named after the uploaded file.
            Assert.Contains("file /SitePages/Sample.aspx", output);
            string[] pages = Pages(output);
            string page = pages[0];
            foreach (string part in new[] { "<h1>Alpha</h1>", "<p>B2</p>", "<h1>Beta</h1>", "<p>Last line</p>" })
                Assert.Contains(part, page);
            foreach (string stripped in new[] { "Cover title", "Contents", "Footer text" })
                Assert.DoesNotContain(stripped, page);
            // Each successful import uploads its picture to WikiPictures; 9 bytes is the length of
            // ImageBytes, and each page's img points at its own file by absolute URL.
            string[] images = Regex.Matches(output, @"file /WikiPictures/(\S+\.jpg) 9 bytes").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, images.Length);
            Assert.Contains("<img src=\"http://localhost/WikiPictures/" + images[0] + "\"", page);
            Assert.Contains("<img src=\"http://localhost/WikiPictures/" + images[1] + "\"", pages[1]);
        }

        [Fact]
        public void W14_in_a_publishing_web_the_import_makes_an_Enterprise_Wiki_page_in_the_Pages_library()
        {
            // Once both publishing features are active, the import targets the Pages library, and
            // the page content lands in PublishingPageContent instead of WikiField.
            string output = Host("activate", "PublishingSite", "activate", "PublishingWeb",
                "post", "/_layouts/15/ImportPage.aspx?list={ListId:Pages}", "FileUpload1=@$DATA/Sample.docx", "btImport=Import", "dump");

            Assert.Contains("file /Pages/Sample.aspx", output);
            Assert.Contains("ContentType = Page", output);
            Assert.Contains("PublishingPageLayout = /_catalogs/masterpage/EnterpriseWiki.aspx, EnterpriseWiki", output);
            Assert.Contains("<h1>Beta</h1>", Regex.Match(output, "PublishingPageContent = (.*)").Groups[1].Value);
        }

        [Fact]
        public void W15_harvested_and_edited_style_mappings_and_the_split_and_strip_defaults_are_used_by_the_import()
        {
            // Config edits in order: delete mapping row 3, add a row, edit row 1, set split mode
            // and footer stripping, read Sample's styles and take the checked one, edit the new
            // row to Callout and callout, delete row 0, then import Sample.
            string output = Host("get", Config, "post", Config, "__EVENTTARGET=gvMapping", "__EVENTARGUMENT=Delete$3", "post", Config, "btAdd=Add",
                "post", Config, "__EVENTTARGET=gvMapping", "__EVENTARGUMENT=Edit$1",
                "get", Config, "post", Config, "ddlSplitValue=4", "__EVENTTARGET=ddlSplitValue",
                "post", Config, "ddlStripFooter=2", "__EVENTTARGET=ddlStripFooter",
                "post", Config, "fuCheckStyles=@$DATA/Sample.docx", "btCheck=Read styles",
                "post", Config, "ctl07$RowLevelCheckBox=on", "btTake=1",
                "get", Config, "post", Config, "__EVENTTARGET=gvMapping", "__EVENTARGUMENT=Edit$5",
                "post", Config, "__EVENTTARGET=gvMapping$ctl07$ctl02", "gvMapping$ctl07$ctl00=Callout", "gvMapping$ctl07$ctl01=callout",
                "get", Config, "post", Config, "__EVENTTARGET=gvMapping", "__EVENTARGUMENT=Delete$0",
                "post", Import, "FileUpload1=@$DATA/Sample.docx", "rbSplitChoice=3", "btImport=Import", "dump");

            // Editing row 1 shows Heading 2 in the edit box.
            Assert.Contains("<input type=\"text\" value=\"Heading 2\"", output);
            Assert.Contains("<td>Intense Quote</td><td>Intense Quote</td>", output);
            // A harvested mapping stores Sample.docx as its source, while the built-in Heading 2
            // keeps [builtin].
            Assert.Contains("property bbwiki_style.Intense Quote = Callout|callout|Sample.docx", output);
            Assert.Contains("property bbwiki_style.Heading 2 = Heading 2|<h2>|[builtin]", output);
            Assert.DoesNotContain("property bbwiki_style.Heading 1 ", output);
            Assert.DoesNotContain("property bbwiki_style.Heading 4 ", output);
            Assert.Contains("property bbwiki_config.SplitMode = 4", output);
            Assert.Contains("property bbwiki_config.StripFooter = 2", output);
            string[] pages = Pages(output);
            // The saved defaults are at work: two parts, the cover kept in the first, the footer
            // in the second, and the quote paragraph carrying the edited class.
            Assert.Equal(2, pages.Length);
            Assert.Contains("<p>Cover title</p>", pages[0]);
            Assert.Contains("<p>Alpha</p>", pages[0]);
            Assert.Contains("<p class=\"callout\">", pages[1]);
            Assert.Contains("<p>Footer text</p>", pages[1]);
        }

        private static string[] Pages(string output)
        {
            // One match per WikiField line, its value taken to the end of the line.
            return Regex.Matches(output, "WikiField = (.*)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// Runs the host program with a data folder of its own holding Sample.docx, a copy of it Second.docx, and notes.txt ("$DATA" in the commands).
        /// </summary>
        private static string Host(params string[] commands)
        {
            // A unique folder per call keeps runs apart; HostProcess.Run deletes it afterwards.
            string data = Path.Combine(Path.GetTempPath(), "brineria-wiki-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllBytes(Path.Combine(data, "Sample.docx"), WordConversionTests.Sample());
            // A byte copy, so the second import has the same content under another page name.
            File.Copy(Path.Combine(data, "Sample.docx"), Path.Combine(data, "Second.docx"));
            File.WriteAllText(Path.Combine(data, "notes.txt"), "not a Word document");
            return BrineRia.Common.Tests.HostProcess.Run(data, commands.Select(c => c.Replace("$DATA", data)).ToArray());
        }
    }
}
