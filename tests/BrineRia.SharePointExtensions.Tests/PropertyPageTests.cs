/*
 * Tests the pages and controls through PageTests.Host. Some tests write their own .aspx pages into
 * the hive under TEMPLATE/LAYOUTS/t and request them under /_layouts/15/t/, with Register
 * declaring the tag prefixes those pages use. AddSetupGallery is a command prefix: tests that
 * offer definitions from the hive put it before their own commands, so the Setup gallery exists
 * and is saved before anything reads it. Output is searched per answer, and the split at an HTTP
 * 302 marks what happened before and after a save.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// The property, script, gallery and new-site pages and the trimmed controls, through the host.
    /// </summary>
    public class PropertyPageTests
    {
        private const string Layouts = "http://localhost/_layouts/15/BrineRia/";
        /// <summary>
        /// Query string that selects the site-scoped feature whose settings
        /// ScriptExtensionsSettingsPage edits.
        /// </summary>
        private const string ScriptFeature = "?Scope=Site&ID=43c8c480-a708-4247-b442-0e74199a6f85";
        /// <summary>
        /// Tag prefixes for the test pages: SharePoint for DelegateControl, brx for SafeCssLink and
        /// ScriptExtensionsRegistration, and prop for the trimmed controls.
        /// </summary>
        private const string Register = "<%@ Register TagPrefix=\"SharePoint\" Namespace=\"Microsoft.SharePoint.WebControls\" Assembly=\"Microsoft.SharePoint\" %>"
            + "<%@ Register TagPrefix=\"brx\" Namespace=\"BrineRia.SharePointExtensions.WebControls\" Assembly=\"BrineRia.SharePointExtensions\" %>"
            + "<%@ Register TagPrefix=\"prop\" Namespace=\"BrineRia.SharePointExtensions.PropertyAdmin\" Assembly=\"BrineRia.SharePointExtensions\" %>";

        /// <summary>
        /// Commands that add the gallery "Setup" of the definitions in the hive's folder "definitions" and write it to web.config.
        /// </summary>
        internal static readonly string[] AddSetupGallery =
        {
            "post", Layouts + "ModifyGallerySettingsPage.aspx?Mode=Add", "nameTextBox=Setup", "typeTextBox=DirectoryList", "targetPageTextBox=$HIVE/definitions", "buttonOk=OK",
            "post", Layouts + "GalleriesSettingsPage.aspx", "__EVENTTARGET=buttonSave"
        };

        [Fact]
        public void WebPropertyPageSavesThePropertiesEncryptedWhereMappedAndLoadsThemBack()
        {
            // The save answers HTTP 302. The dump shows department as plain Sales but the service
            // key as brineria.servicekey with a farm: prefix and never as k3y. Yet the reloaded
            // page shows k3y again in TxtServiceKey.
            string output = PageTests.Host(new string[0],
                "post", Layouts + "WebPropertyPage.aspx", "TxtDepartment=Sales", "TxtServiceKey=k3y", "Save=Save",
                "get", Layouts + "WebPropertyPage.aspx", "dump");
            Assert.Contains("HTTP 302", output);
            Assert.Contains("property department = Sales", output);
            Assert.Contains("property brineria.servicekey = farm:", output);
            Assert.DoesNotContain("servicekey = k3y", output);
            Assert.Contains("value=\"k3y\" name=\"TxtServiceKey\"", output);
        }
    
        [Fact]
        public void ScriptExtensionsSettingsAreSavedAndThePageEmitsTheScriptsAndACacheSafeCssLink()
        {
            // The page takes the AdditionalPageHead delegate controls and registers module forms
            // at version 2.1, to come after jquery.
            string page = "<%@ Page Language=\"C#\" %>" + Register + "<html><head runat=\"server\"><title>t</title>"
                + "<SharePoint:DelegateControl runat=\"server\" ControlId=\"AdditionalPageHead\" AllowMultipleControls=\"true\" />"
                + "<brx:SafeCssLink runat=\"server\" Link=\"~sitelayouts/t/site.css\" /></head><body><form runat=\"server\">"
                + "<brx:ScriptExtensionsRegistration runat=\"server\" Module=\"forms\" Version=\"2.1\" After=\"jquery\" /></form></body></html>";
            // The settings are ";"-separated module#version entries, and forms allows the range
            // 2.0-3.0. The requested 2.1 lies inside that range, so forms-2.1.js is expected,
            // after jquery-1.9.js as After demands.
            string output = PageTests.Host(new[] { "TEMPLATE/LAYOUTS/t/scripts.aspx", page, "TEMPLATE/LAYOUTS/t/site.css", "body {}" },
                "activate", "BrineRia Script Extensions",
                "post", Layouts + "ScriptExtensionsSettingsPage.aspx" + ScriptFeature, "TxtSettings=jquery#1.9;forms#2.0-3.0", "Save=Save",
                "get", "http://localhost/_layouts/15/t/scripts.aspx", "dump");
            Assert.Contains("property BrineRia.Scripts = jquery#1.9;forms#2.0-3.0", output);
            // SafeCssLink turns ~sitelayouts into /_layouts/15 and appends a rev query parameter.
            Assert.Contains("href=\"/_layouts/15/t/site.css?rev=", output);
            int jquery = output.IndexOf("<script src=\"/_layouts/15/jquery-1.9.js\"", StringComparison.Ordinal);
            // Requiring jquery > 0 also rules out -1, so both script tags must be present, with
            // forms after jquery.
            Assert.True(jquery > 0 && output.IndexOf("<script src=\"/_layouts/15/forms-2.1.js\"", StringComparison.Ordinal) > jquery);
        }
    
        [Fact]
        public void GallerySettingsPagesAddEditAndDeleteEntriesAndWriteThemWhereTheReadersLook()
        {
            // The reader page prints every configuration under BrineRia.Provisioning/Galleries as
            // [Name|Title|GalleryType|View].
            string reader = "<%@ Page Language=\"C#\" %><%@ Import Namespace=\"BrineRia.SharePointExtensions.Galleries\" %><html><body><% foreach (GalleryConfiguration g in "
                + "GalleryService.GetAllConfigurations(\"BrineRia.Provisioning/Galleries\")) { %>[<%= g.Name %>|<%= g.Title %>|<%= g.GalleryType %>|<%= g.View %>]<% } %></body></html>";
            // Setup is added and later deleted. Other is added with view All Items and then given
            // a title in Edit mode. buttonSave on GalleriesSettingsPage writes the entries, so the
            // reader lists only Other, carrying its edited title.
            string output = PageTests.Host(new[] { "TEMPLATE/LAYOUTS/t/galleries.aspx", reader },
                "post", Layouts + "ModifyGallerySettingsPage.aspx?Mode=Add", "nameTextBox=Setup", "typeTextBox=DirectoryList", "targetPageTextBox=/tmp", "buttonOk=OK",
                "post", Layouts + "ModifyGallerySettingsPage.aspx?Mode=Add", "nameTextBox=Other", "typeTextBox=Server", "viewTextBox=All Items", "buttonOk=OK",
                "post", Layouts + "ModifyGallerySettingsPage.aspx?Mode=Edit&gallery=Other", "titleTextBox=Other setups", "buttonOk=OK",
                "post", Layouts + "ModifyGallerySettingsPage.aspx?Mode=Delete&gallery=Setup", "buttonOk=Delete",
                "post", Layouts + "GalleriesSettingsPage.aspx", "__EVENTTARGET=buttonSave",
                "get", "http://localhost/_layouts/15/t/galleries.aspx");
            Assert.Contains("<html><body>[Other|Other setups|Server|All Items]</body></html>", output);
        }
    
        [Fact]
        public void NewSitePanelRunsTheChosenDefinitionOnTheNewWeb()
        {
            string definition = ProvisioningTests.Head + "<Actions><a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\" /></Actions></Setup>";
            // AddSetupGallery goes first so the Demo definition can be chosen as LstTemplate. The
            // new web is expected at /team, with the department property, a bbprovisioning.demo
            // property of 1.0 and the Projects list as a GenericList.
            string output = PageTests.Host(new[] { "definitions/Demo/setup.xml", definition }, AddSetupGallery.Concat(new[] {
                "activate", "BrineRia New Site",
                "post", "http://localhost/_layouts/15/newsbweb.aspx", "TxtTitle=Team", "TxtName=team", "TxtDepartment=Sales", "LstTemplate=Demo", "BtnCreate=Create",
                "dump" }).ToArray());
            Assert.Contains("HTTP 302 Location: /team", output);
            // The checks search only from the dump entry of /team onward, so a match in the root
            // web's entries before it does not count.
            string web = output.Substring(output.IndexOf("web /team \"Team\"", StringComparison.Ordinal));
            Assert.Contains("property department = Sales", web);
            Assert.Contains("property bbprovisioning.demo = 1.0", web);
            Assert.Contains("list \"Projects\" GenericList", web);
        }
    
        [Fact]
        public void TrimmedControlsShowTheirChildrenByPermissionAndByProperty()
        {
            // [manage] shows with ManageWeb, and [reader] hides when ManageWeb or ManageLists is
            // held. [sales] needs department to equal Sales. [none] has no PropertyValue and hides
            // on a match.
            string page = "<%@ Page Language=\"C#\" %>" + Register + "<html><body><form runat=\"server\">"
                + "<prop:SecurityTrimmedControl runat=\"server\" Permissions=\"ManageWeb\">[manage]</prop:SecurityTrimmedControl>"
                + "<prop:SecurityTrimmedControl runat=\"server\" PermissionsString=\"ManageWeb,ManageLists\" HideIfPermissions=\"true\">[reader]</prop:SecurityTrimmedControl>"
                + "<prop:PropertyTrimmedControl runat=\"server\" PropertyName=\"department\" PropertyScope=\"Web\" PropertyValue=\"Sales\">[sales]</prop:PropertyTrimmedControl>"
                + "<prop:PropertyTrimmedControl runat=\"server\" PropertyName=\"department\" PropertyScope=\"Web\" HideOnMatch=\"true\">[none]</prop:PropertyTrimmedControl>"
                + "</form></body></html>";
            // The page is requested once before and once after department is set to Sales. The
            // expected output shows [manage] both times and [reader] never, so the host's user
            // holds those permissions. [none] disappears once department has a value, and [sales]
            // then shows.
            string output = PageTests.Host(new[] { "TEMPLATE/LAYOUTS/t/trimmed.aspx", page },
                "get", "http://localhost/_layouts/15/t/trimmed.aspx",
                "post", Layouts + "WebPropertyPage.aspx", "TxtDepartment=Sales", "Save=Save",
                "get", "http://localhost/_layouts/15/t/trimmed.aspx");
            // The HTTP 302 of the save marks where the first answer ends and the second begins.
            int saved = output.IndexOf("HTTP 302", StringComparison.Ordinal);
            Assert.Equal("[manage][none]", Shown(output.Substring(0, saved)));
            Assert.Equal("[manage][sales]", Shown(output.Substring(saved)));
        }

        [Fact]
        public void GalleryToolpartOffersTheGalleriesAndHandsTheChoiceToTheWebPart()
        {
            // The inline GalleryPart implements IGalleryToolPart. It gives GalleryToolpart a
            // configuration for BrineRia.Provisioning/Galleries holding its current Gallery, takes
            // the chosen gallery back, and renders it as [gallery:name]. OnInit makes it the
            // ToolPane's selected part.
            string page = "<%@ Page Language=\"C#\" %><%@ Import Namespace=\"BrineRia.SharePointExtensions.Galleries\" %><%@ Import Namespace=\"Microsoft.SharePoint.WebPartPages\" %>"
                + "<%@ Register TagPrefix=\"wp\" Namespace=\"Microsoft.SharePoint.WebPartPages\" Assembly=\"Microsoft.SharePoint\" %><script runat=\"server\">"
                + "public class GalleryPart : Microsoft.SharePoint.WebPartPages.WebPart, IGalleryToolPart {"
                + "  public string Gallery = \"\";"
                + "  public GalleryToolPartConfiguration GetGalleryToolPartConfig() { GalleryToolPartConfiguration c = new GalleryToolPartConfiguration(\"BrineRia.Provisioning/Galleries\"); c.Gallery = Gallery; return c; }"
                + "  public void SetGalleryToolPartConfig(GalleryToolPartConfiguration conf) { Gallery = conf.Gallery; }"
                + "  public override ToolPart[] GetToolParts() { return new ToolPart[] { new GalleryToolpart() }; }"
                + "  protected override void RenderContents(HtmlTextWriter writer) { writer.Write(\"[gallery:\" + Gallery + \"]\"); } }"
                + "protected override void OnInit(EventArgs e) { GalleryPart part = new GalleryPart(); Holder.Controls.Add(part); Pane.SelectedWebPart = part; base.OnInit(e); }"
                + "</script><html><body><form runat=\"server\"><asp:PlaceHolder ID=\"Holder\" runat=\"server\" /><wp:ToolPane ID=\"Pane\" runat=\"server\" /></form></body></html>";
            // plainpart.aspx is the same page without IGalleryToolPart, and its expected
            // "Unexpected error." shows that the tool part needs a web part implementing it. The
            // one-element definition only fills the Demo folder of the gallery. Posting
            // galleryList=Setup and OK makes the part render [gallery:Setup]. The list offers an
            // empty value labelled Site besides Setup.
            string output = PageTests.Host(new[] { "TEMPLATE/LAYOUTS/t/toolpane.aspx", page, "TEMPLATE/LAYOUTS/t/plainpart.aspx", page.Replace(", IGalleryToolPart", ""),
                "definitions/Demo/setup.xml", "<Setup />" }, AddSetupGallery.Concat(new[] {
                "post", "http://localhost/_layouts/15/t/toolpane.aspx", "galleryList=Setup", "OK=OK", "get", "http://localhost/_layouts/15/t/plainpart.aspx" }).ToArray());
            Assert.Contains("<option value=\"\">Site</option>", output);
            Assert.Contains("<option selected=\"selected\" value=\"Setup\">Setup</option>", output);
            Assert.Contains("[gallery:Setup]", output);
            Assert.Contains("<td align='left' width='100%')>Unexpected error.</td>", output);
        }

        private static string Shown(string html)
        {
            // Collects, in page order, each bracketed word such as [manage] that is wrapped
            // directly in a span, and joins them with nothing between, e.g. "[manage][none]".
            return string.Concat(System.Text.RegularExpressions.Regex.Matches(html, @"<span>(\[\w+\])</span>").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value));
        }
    
    }
}
