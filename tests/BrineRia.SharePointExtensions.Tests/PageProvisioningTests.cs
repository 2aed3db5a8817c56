/*
 * Tests page and file provisioning in two ways. The PageProvisioningTests methods hand action XML
 * to ProvisioningTests.Provision and search the text it prints. PageTypeJob instead builds a site
 * through the host and returns one string of what PageUtility reports, which a test compares
 * whole. For Provision, the arguments after the flag are pairs of a source file name and its
 * content. For example, "source.txt" with "from the source" yields the expected 15 bytes, and
 * "a.txt" with "a" yields 1 byte.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using BrineRia.Common.Tests;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Publishing;
    using Xunit;

    /// <summary>
    /// Makes the host's site with the publishing features, libraries of each kind and a page in each, and returns what
    /// PageUtility finds: the page type of each library and page, and each page's content after SetWikiContent.
    /// </summary>
    public sealed class PageTypeJob : MarshalByRefObject, IDomainJob
    {
        public string Run(string dir, string argument)
        {
            // HostRunner.Run receives dir, so the LOGS folder and the copied templates are placed
            // in dir before the host starts; SPSite then opens the same URL the host was started
            // on.
            Directory.CreateDirectory(Path.Combine(dir, "LOGS"));
            ProvisioningJob.CopyTemplates(dir);
            new SharePointHost.HostRunner().Run(dir, "http://localhost/", new string[0]);
            using (SPSite site = new SPSite("http://localhost/"))
            {
                SPWeb web = site.RootWeb;
                // Both features are activated before PublishingWeb.GetPublishingWeb and its Pages
                // list are used further down; the GUIDs are passed as they stand.
                site.Features.Add(new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa"));
                web.Features.Add(new Guid("94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb"));
                // Lists.Add returns the Guid of the new list, and indexing Lists with it gives the
                // SPList itself.
                SPList wiki = web.Lists[web.Lists.Add("Wiki", "", SPListTemplateType.WebPageLibrary)];
                SPList docs = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
                SPList wikiDocs = web.Lists[web.Lists.Add("WikiDocs", "", SPListTemplateType.DocumentLibrary)];
                // WikiDocs and PageDocs are plain document libraries that differ from Docs only by
                // an added content type. The expected Wiki and EnterpriseWiki results for them
                // show that GetPageType looks at the library's content types and not only at its
                // template.
                wikiDocs.ContentTypes.Add(web.AvailableContentTypes[SPBuiltInContentTypeId.WikiDocument]);
                SPList pageDocs = web.Lists[web.Lists.Add("PageDocs", "", SPListTemplateType.DocumentLibrary)];
                pageDocs.ContentTypes.Add(web.AvailableContentTypes["Page"]);
                PublishingWeb publishing = PublishingWeb.GetPublishingWeb(web);
                List<string> types = new List<string>();
                // This order fixes the first pipe-separated section of the result: Wiki, Docs,
                // WikiDocs, PageDocs, then the publishing Pages list.
                foreach (SPList list in new[] { wiki, docs, wikiDocs, pageDocs, publishing.PagesList })
                {
                    types.Add(Name(PageUtility.GetPageType(list)));
                }
                SPFile wikiPage = wiki.RootFolder.Files.Add("Home.aspx", SPTemplateFileType.WikiPage);
                SPFile standard = docs.RootFolder.Files.Add("Standard.aspx", SPTemplateFileType.StandardPage);
                // The page layout is looked up by its server-relative path among the site's page
                // layouts; only the ListItem of the new publishing page is kept, and its File is
                // used below.
                SPListItem news = publishing.GetPublishingPages().Add("News", new PublishingSite(site).PageLayouts["/_catalogs/masterpage/EnterpriseWiki.aspx"]).ListItem;
                List<string> pages = new List<string>();
                // None.aspx was never added to Docs, and the expected second section still gives
                // Standard for it, as its fourth entry.
                foreach (SPFile file in new[] { wikiPage, standard, news.File, web.GetFile("/Docs/None.aspx") })
                {
                    pages.Add(Name(PageUtility.GetPageType(file)));
                }
                List<string> contents = new List<string>();
                // The expected third section is <p>Home.aspx</p>,none,<p>News.aspx</p>. So after
                // SetWikiContent on the standard page, GetWikiContent returns null there, and ??
                // turns that into none.
                foreach (SPListItem item in new[] { wikiPage.Item, standard.Item, news })
                {
                    PageUtility.SetWikiContent(item, "<p>" + item.Name + "</p>");
                    item.Update();
                    contents.Add(PageUtility.GetWikiContent(item) ?? "none");
                }
                // Sections are joined with | and the entries within each with commas, which gives
                // the exact string PageTypeFollowsTheLibraryAndThePagesContentType compares
                // against.
                return string.Join(",", types) + "|" + string.Join(",", pages) + "|" + string.Join(",", contents);
            }
        }

        /// <summary>
        /// Standard, Wiki or EnterpriseWiki (Standard has two more names, WebPart and StandardWebPartPage).
        /// </summary>
        private static string Name(PageUtility.PageType type)
        {
            // Enum.ToString may return any of the names that share one value, so Standard is
            // spelled out here; every other value uses its own ToString.
            return type == PageUtility.PageType.Standard ? "Standard" : type.ToString();
        }
    }

    /// <summary>
    /// Files and pages: files from text, from a source file and ghosted from a feature, with their properties; pages of
    /// each kind with their content; device channels and reusable content.
    /// </summary>
    public class PageProvisioningTests
    {
        /// <summary>
        /// Prefix for definitions that need publishing: the site feature with this id, then the web
        /// feature named PublishingWeb.
        /// </summary>
        private const string PublishingFeatures = "<a:SiteFeatures><a:Feature Id=\"f6924d36-2fa8-4f0b-b16d-06b7250180fa\"/></a:SiteFeatures>"
            + "<a:WebFeatures><a:Feature Name=\"PublishingWeb\"/></a:WebFeatures>";

        [Fact]
        public void FilesAndPagesAreMadeWithTheirContentAndASecondRunChangesNothing()
        {
            // readme.txt takes its 5 bytes from Content "Hello". source.txt has no Content and is
            // read from the source pair, giving 15 bytes. The Pages list holds News on the
            // EnterpriseWiki layout with content and Article on ArticleLeft without any. The
            // PublishingPages block filters on PageLayouts EnterpriseWiki.
            string output = ProvisioningTests.Provision("<Actions>" + PublishingFeatures
                + "<a:DocumentLibrary Url=\"Docs\" Title=\"Docs\"><a:Files>"
                + "<a:TextFile Name=\"readme.txt\" Content=\"Hello\"><a:FileProperties owner=\"sales\"/><a:FileProperty Key=\"reviewed\" Value=\"yes\"/></a:TextFile>"
                + "<a:File Name=\"source.txt\"/>"
                + "<a:GhostedFile Name=\"layout.aspx\" SetupPath=\"FEATURES\\PublishingResources\\PageLayouts\\ArticleLeft.aspx\"><a:FileProperty Key=\"layout\" Value=\"yes\"/></a:GhostedFile>"
                + "</a:Files><a:Pages><a:Page Name=\"Dashboard\"/></a:Pages></a:DocumentLibrary>"
                + "<a:WikiLibrary Url=\"Wiki\" Title=\"Wiki\"><a:Pages><a:Page Name=\"Home\"><a:PageContent Content=\"&lt;p&gt;Welcome&lt;/p&gt;\"/></a:Page></a:Pages></a:WikiLibrary>"
                + "<a:PublishingPagesLibrary><a:Pages><a:PublishingPage Name=\"News\" Layout=\"EnterpriseWiki\"><a:PageContent Content=\"Salt\"/></a:PublishingPage>"
                + "<a:PublishingPage Name=\"Article\" Layout=\"ArticleLeft\"/></a:Pages>"
                + "<a:PublishingPages PageLayouts=\"EnterpriseWiki\"><a:Log Message=\"wiki page\"/></a:PublishingPages></a:PublishingPagesLibrary></Actions>", true, "source.txt", "from the source");
            Assert.Contains("file /Docs/readme.txt 5 bytes", output);
            Assert.Contains("property owner = sales", output);
            Assert.Contains("property reviewed = yes", output);
            Assert.Contains("file /Docs/source.txt 15 bytes", output);
            Assert.Contains("file /Docs/layout.aspx 188 bytes ghosted", output);
            Assert.Contains("file /Docs/Dashboard.aspx", output);
            Assert.Contains("ContentType = Wiki Page", output);
            Assert.Contains("WikiField = <p>Welcome</p>", output);
            Assert.Contains("PublishingPageLayout = /_catalogs/masterpage/EnterpriseWiki.aspx, EnterpriseWiki", output);
            Assert.Contains("PublishingPageContent = Salt", output);
            // The Log child of PublishingPages runs for News, whose layout matches the
            // EnterpriseWiki filter, and not for Article, whose layout is ArticleLeft.
            Assert.Contains("Run for page 'Pages/News.aspx'", output);
            Assert.DoesNotContain("Run for page 'Pages/Article.aspx'", output);
            // These NoChange results stand for the second run named in the test: with the
            // definition already applied, Files, Page and PublishingPage find nothing to change.
            Assert.Contains("Result of action Files: [NoChange]", output);
            Assert.Contains("Result of action Page: [NoChange]", output);
            Assert.Contains("Result of action PublishingPage: [NoChange]", output);
        }

        [Fact]
        public void PageTypeFollowsTheLibraryAndThePagesContentType()
        {
            // The whole result of PageTypeJob is compared: library types, then page types, then
            // page contents, separated by |.
            string output = ConfiguredDomain.Run<PageTypeJob>("", "", "", "");
            Assert.Equal("Wiki,Standard,Wiki,EnterpriseWiki,EnterpriseWiki|Wiki,Standard,EnterpriseWiki,Standard|<p>Home.aspx</p>,none,<p>News.aspx</p>", output);
        }

        [Fact]
        public void ASourceFileIsFoundInTheSourcePathFolderByExtensionOrBesideTheDefinitionAndAMissingOneFails()
        {
            // a.txt with SourcePath "." is taken from the source folder itself and has 1 byte. For
            // b.txt, "other.*" has two candidates, other.txt and other.htm, and per the test name
            // the .txt extension chooses. none.txt has no source file at all.
            string output = ProvisioningTests.Provision("<Actions><a:DocumentLibrary Url=\"Docs\" Title=\"Docs\"><a:Files>"
                + "<a:File Name=\"a.txt\" SourcePath=\".\"/><a:File Name=\"b.txt\" SourcePath=\"other.*\"/>"
                + "<a:File Name=\"none.txt\" OnError=\"warn\"/></a:Files></a:DocumentLibrary></Actions>", false,
                "a.txt", "a", "other.txt", "other", "other.htm", "wrong");
            Assert.Contains("file /Docs/a.txt 1 bytes", output);
            Assert.Contains("file /Docs/b.txt 5 bytes", output);
            Assert.DoesNotContain("none.txt 0 bytes", output);
            // OnError "warn" turns the missing template into a Warn result on the Files action,
            // and no empty none.txt is made in its place.
            Assert.Contains("Result of action Files: [Warn] Template file not found", output);
        }

        [Fact]
        public void PagesThatCannotBeFoundOrMadeOrHaveNoContentFieldAreSkipped()
        {
            // ExistingPage Missing names a page that does not exist, so its action is Skipped and
            // its property is never set. Plain lives in a plain document library, so its
            // PageContent finds no content field, yet the page is still made. Odd names a layout
            // that does not exist, so no page is created.
            string output = ProvisioningTests.Provision("<Actions>" + PublishingFeatures
                + "<a:DocumentLibrary Url=\"Docs\" Title=\"Docs\"><a:Pages><a:ExistingPage Name=\"Missing\"><a:FileProperty Key=\"k\" Value=\"v\"/></a:ExistingPage>"
                + "<a:Page Name=\"Plain\"><a:PageContent Content=\"text\"/></a:Page></a:Pages></a:DocumentLibrary>"
                + "<a:PublishingPagesLibrary><a:Pages><a:PublishingPage Name=\"Odd\" Layout=\"NoSuchLayout\"/></a:Pages></a:PublishingPagesLibrary></Actions>", false);
            Assert.Contains("Result of action ExistingPage: [Skipped]", output);
            // Only the text after "Finished setup" is searched. The name may appear earlier, but
            // no file with it may be listed afterwards.
            Assert.DoesNotContain("Missing.aspx", output.Substring(output.IndexOf("Finished setup", StringComparison.Ordinal)));
            Assert.Contains("Can not find a content field on page", output);
            Assert.Contains("file /Docs/Plain.aspx", output);
            Assert.Contains("Cannot find pagelayout NoSuchLayout to create page /Pages/Odd.aspx.", output);
            Assert.DoesNotContain("file /Pages/Odd.aspx", output);
        }

        [Fact]
        public void DeviceChannelsAndReusableContentAreKeptByAliasAndTitleAndASecondRunChangesNothing()
        {
            // Phones has alias phone and two user agent substrings separated by ";". Nameless has
            // an empty alias and produces the Warn result. Footer is marked IsHtmlContent, so it
            // is stored as Reusable HTML in ReusableHtml, while Slogan lands in ReusableText. The
            // boolean values are given as child elements holding c:True.
            string output = ProvisioningTests.Provision("<Actions>" + PublishingFeatures
                + "<a:DeviceChannelsList><a:DeviceChannel Title=\"Phones\" Alias=\"phone\" UserAgents=\"iPhone;Android\"><IsActive><c:True/></IsActive></a:DeviceChannel>"
                + "<a:DeviceChannel Title=\"Nameless\" Alias=\"\"><IsActive><c:True/></IsActive></a:DeviceChannel></a:DeviceChannelsList>"
                + "<a:ReusableContentList><a:ReusableContent Title=\"Footer\" ReusableContent=\"&lt;b&gt;Brine&lt;/b&gt;\"><IsHtmlContent><c:True/></IsHtmlContent></a:ReusableContent>"
                + "<a:ReusableContent Title=\"Slogan\" ReusableContent=\"Salt of the sea\"/></a:ReusableContentList></Actions>", true);
            Assert.Contains("ChannelAlias = phone", output);
            Assert.Contains("ChannelIsActive = True", output);
            Assert.Contains("UserAgentSubstrings = iPhone;Android", output);
            Assert.Contains("Result of action DeviceChannel: [Warn] No alias for device channel", output);
            Assert.Contains("ContentType = Reusable HTML", output);
            Assert.Contains("ReusableHtml = <b>Brine</b>", output);
            Assert.Contains("ReusableText = Salt of the sea", output);
            // DeviceChannel is expected with both results: the warning for Nameless and a NoChange
            // result for the channel that has an alias.
            Assert.Contains("Result of action DeviceChannel: [NoChange]", output);
            Assert.Contains("Result of action ReusableContentList: [NoChange]", output);
        }
    }
}
