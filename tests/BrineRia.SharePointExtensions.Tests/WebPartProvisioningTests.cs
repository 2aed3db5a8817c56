/*
 * Runs web part provisioning inside an ASP.NET application domain and checks the resulting pages
 * in the host's dump. HostedProvisioningJob builds a wwwroot folder under the job's directory and
 * copies the test assemblies and configuration into it. It then starts a HostJob there through
 * ApplicationHost.CreateApplicationHost, and the tests pass it to ProvisioningTests.Provision as
 * the job type. Each test wraps its web part actions in a page definition through Page and reads
 * each part's dump lines through Part.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Web.Hosting;
    using BrineRia.Common.Tests;
    using Xunit;

    /// <summary>
    /// Runs <see cref="ProvisioningJob"/> in a web application's AppDomain, as the host program does: the web part actions
    /// make a request context of their own when there is none, and under Mono only a hosted domain reads its configuration then.
    /// </summary>
    public sealed class HostedProvisioningJob : MarshalByRefObject, IDomainJob
    {
        /// <summary>
        /// The IDomainJob entry point; the commands reach the hosted domain unchanged.
        /// </summary>
        public string Run(string dir, string commands)
        {
            return RunHosted(typeof(WebApplicationJob), dir, commands);
        }

        /// <summary>
        /// Runs the commands through a <see cref="HostJob"/> of the type in a web application's AppDomain on dir/wwwroot.
        /// </summary>
        internal static string RunHosted(Type jobType, string dir, string commands)
        {
            ProvisioningJob.CopyTemplates(dir);
            string bin = Path.Combine(dir, "wwwroot", "bin");
            Directory.CreateDirectory(bin);
            // ApplicationHost.CreateApplicationHost loads the job type from the application's bin
            // folder or the GAC, so every file of the test's base directory is copied into
            // wwwroot/bin. File.Copy without overwrite throws if a file is already there, so dir
            // must not hold an earlier wwwroot.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            // The test domain's configuration file becomes the application's web.config, so the
            // hosted domain reads the same settings.
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(dir, "wwwroot", "web.config"));
            // The new domain is rooted at virtual path / on wwwroot. The cast needs jobType to
            // implement IDomainJob, and Run executes in that domain while its string result comes
            // back here.
            IDomainJob job = (IDomainJob)ApplicationHost.CreateApplicationHost(jobType, "/", Path.Combine(dir, "wwwroot"));
            return job.Run(dir, commands);
        }

        /// <summary>
        /// The host's commands in the web application's AppDomain, on the hive made before.
        /// </summary>
        public sealed class WebApplicationJob : HostJob
        {
            protected override void Prepare(string dir)
            {
            }
        }
    }

    /// <summary>
    /// Web parts on a page and target audiences, run through the provisioning feature as the host joins it.
    /// </summary>
    public class WebPartProvisioningTests
    {
        /// <summary>
        /// A list at Lists/Projects whose view part the tests place, connect and find by its title
        /// "Projects".
        /// </summary>
        private const string Projects = "<a:List Url=\"Lists/Projects\" ListType=\"100\" Title=\"Projects\"/>";
        /// <summary>
        /// Full type name of the list view part, used in Type attributes; the dump shows it as
        /// XsltListViewWebPart.
        /// </summary>
        private const string ListView = "Microsoft.SharePoint.WebPartPages.XsltListViewWebPart";

        /// <summary>
        /// A definition that makes the page Pages/home.aspx and runs the web part actions on it.
        /// </summary>
        private static string Page(string lists, string webParts)
        {
            // The lists come first so the web parts can refer to them. The web parts sit inside
            // the TextFile element, which makes home.aspx, with body <html/> after XML decoding,
            // their page.
            return "<Actions>" + lists + "<a:DocumentLibrary Url=\"Pages\" Title=\"Pages\"><a:TextFile Name=\"home.aspx\" Content=\"&lt;html/&gt;\">"
                + "<a:WebParts>" + webParts + "</a:WebParts></a:TextFile></a:DocumentLibrary></Actions>";
        }

        /// <summary>
        /// The dump's lines of the web part with the title: its head (zone#index, hidden, closed) and its changed settings.
        /// </summary>
        private static string Part(string output, string title)
        {
            // The head line is "Title" zone Zone#Index with optional hidden and closed flags, and
            // the settings lines after it start with ten spaces. The match ends at the first line
            // without that indent, e.g. "B" zone Left#1 followed by one ExportMode line.
            Match match = Regex.Match(output, "\"" + Regex.Escape(title) + "\" zone .*\n(?:          .*\n)*");
            Assert.True(match.Success, "no web part " + title + "\n" + output);
            return match.Value;
        }

        [Fact]
        public void WebPartsAreAddedAndSetOnAPageAndASecondRunFindsThemByTitle()
        {
            // The first part carries content, chrome, description and group audiences. The list
            // view part gets its view and JSLink, and WebPart-Hide then hides it by type.
            string output = ProvisioningTests.Provision<HostedProvisioningJob>(Page(Projects,
                "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"News\" Zone=\"Left\"><a:WebPart-Content Value=\"Hello\"/>"
                + "<a:WebPart-Settings ChromeType=\"TitleOnly\" Height=\"200px\"/><a:WebPart-Properties Description=\"Latest\"/>"
                + "<a:TargetAudiences Groups=\"Team Site Members\"/></a:WebPart>"
                + "<a:WebPart List=\"Lists/Projects\" Type=\"" + ListView + "\" Zone=\"Right\" ViewName=\"All Items\"><a:WebPart-JSLink Url=\"/x.js\"/>"
                + "<a:WebPart-View RowLimit=\"5\"/></a:WebPart>"
                + "<a:WebPart-Hide Type=\"" + ListView + "\"/>"), true);
            // AuthorizationFilter holds three parts split by ";;": audiences, distribution lists
            // and groups. A group alone therefore gives ";;;;Team Site Members".
            Assert.Equal("\"News\" zone Left#0\n          Content = Hello\n          Height = 200px\n"
                + "          AuthorizationFilter = ;;;;Team Site Members\n          ChromeType = TitleOnly\n          Description = Latest\n", Part(output, "News"));
            Assert.Contains("view \"All Items\" default fields Title rows 5 paged", output);
            Assert.StartsWith("\"Projects\" zone Right#0 hidden\n", Part(output, "Projects"));
            Assert.Contains("          JSLink = /x.js\n", Part(output, "Projects"));
            // Exactly two parts remain on the page, and the [NoChange] results show the second run
            // found News by its title and left it as set.
            Assert.Equal(2, Regex.Matches(output, "        web part ").Count);
            Assert.Contains("Result of action WebPart-Content: [NoChange]", output);
            Assert.Contains("Result of action WebPart-Settings: [NoChange]", output);
            Assert.Contains("Result of action TargetAudiences: [NoChange]", output);
        }

        [Fact]
        public void AWebPartIsFoundByTitleTypeZoneAndListAndOnlyWhereAllOfThemMatch()
        {
            // Each ExistingWebPart adds its label to the distribution lists of the part it finds.
            // Replace false keeps earlier labels, so every part's filter lists the lookups that
            // reached it.
            string mark = "<a:TargetAudiences Replace=\"false\" DistributionLists=\"{0}\"/>";
            string output = ProvisioningTests.Provision<HostedProvisioningJob>(Page(Projects,
                "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"A\" Zone=\"Left\"/><a:WebPart Type=\"SCRIPTEDITOR\" Title=\"S\" Zone=\"Left\"/>"
                + "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"B\" Zone=\"Right\"/><a:WebPart List=\"Lists/Projects\" Zone=\"Right\"/>"
                + "<a:ExistingWebPart Title=\"b\">" + string.Format(mark, "title") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart Type=\"SCRIPTEDITOR\">" + string.Format(mark, "short-type") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart Type=\"Microsoft.SharePoint.WebPartPages.ContentEditorWebPart\" Zone=\"Right\">" + string.Format(mark, "type-and-zone") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart Type=\"" + typeof(Microsoft.SharePoint.WebPartPages.ContentEditorWebPart).AssemblyQualifiedName + "\">" + string.Format(mark, "qualified-type") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart Type=\"Microsoft.SharePoint.WebPartPages.ContentEditorWebPart, Microsoft.SharePoint\">" + string.Format(mark, "partly-qualified") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart Zone=\"Left\">" + string.Format(mark, "zone") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart List=\"Lists/Projects\">" + string.Format(mark, "list") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart Title=\"A\" Zone=\"Right\">" + string.Format(mark, "no-match") + "</a:ExistingWebPart>"
                + "<a:ExistingWebPart List=\"Lists/Missing\" OnError=\"warn\">" + string.Format(mark, "missing-list") + "</a:ExistingWebPart>"), false);
            // An ExistingWebPart takes the first match, so the qualified type and Zone Left both
            // reach A, not B or S. The title lookup ignores case ("b" finds B). A name qualified
            // only by the assembly's short name finds nothing, and Title A with Zone Right matches
            // no part.
            Assert.Contains("AuthorizationFilter = ;;qualified-type\\nzone;;", Part(output, "A"));
            Assert.Contains("AuthorizationFilter = ;;short-type;;", Part(output, "S"));
            Assert.Contains("AuthorizationFilter = ;;title\\ntype-and-zone;;", Part(output, "B"));
            Assert.Contains("AuthorizationFilter = ;;list;;", Part(output, "Projects"));
            Assert.DoesNotContain("partly-qualified", output);
            Assert.DoesNotContain("no-match", output);
            // With OnError warn, the missing list is reported and the enclosing WebParts action
            // ends with [Warn].
            Assert.Contains("Unhandled error in action ExistingWebPart. Failed to find list", output);
            Assert.Contains("Result of action WebParts: [Warn]", output);
        }

        [Fact]
        public void ActionsOnAWebPartThatIsNotOnThePageOrOfAnotherKindChangeNothing()
        {
            // JSLink and XsltSettings go to a content editor, and Content goes to a list view.
            // Every action on the title Nothing has no part to work on, and the last
            // WebPart-Settings sits outside any web part.
            string output = ProvisioningTests.Provision<HostedProvisioningJob>(Page(Projects,
                "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"A\" Zone=\"Left\"><a:WebPart-JSLink Url=\"/x.js\"/><a:WebPart-XsltSettings XslLink=\"/x.xsl\"/></a:WebPart>"
                + "<a:WebPart List=\"Lists/Projects\" Zone=\"Right\"><a:WebPart-Content Value=\"text\"/></a:WebPart>"
                + "<a:WebPart-Remove Title=\"Nothing\"/><a:WebPart-Hide Title=\"Nothing\"/><a:WebPart-Show Title=\"Nothing\"/>"
                + "<a:WebPart-Move Title=\"Nothing\" ToZone=\"Left\"/><a:WebPart Title=\"Nothing\" Zone=\"Left\" Delete=\"true\"/>"
                + "<a:ExistingWebPart Title=\"Nothing\"><a:WebPart-Settings Title=\"Renamed\"/></a:ExistingWebPart>"
                + "<a:WebPart-Settings Title=\"Renamed\"/>"), false);
            Assert.Equal("\"A\" zone Left#0\n", Part(output, "A"));
            Assert.Equal(2, Regex.Matches(output, "        web part ").Count);
            Assert.Contains("Result of action WebPart-JSLink: [NoChange] Not a xslt list view webpart", output);
            Assert.Contains("Result of action WebPart-XsltSettings: [NoChange] Not a xslt list view webpart", output);
            Assert.Contains("Result of action WebPart-Content: [NoChange] Not a Content Editor webpart", output);
            // Six skips: Remove, Hide, Show, Move, the deleting WebPart and the ExistingWebPart on
            // the missing title.
            Assert.Equal(6, Regex.Matches(output, "Result of action (WebPart-Remove|WebPart-Hide|WebPart-Show|WebPart-Move|WebPart|ExistingWebPart): \\[Skipped\\]").Count);
            Assert.Contains("Result of action WebPart-Settings: [Skipped] Missing webpart in context", output);
            Assert.DoesNotContain("Renamed", output);
        }

        [Fact]
        public void WebPartsAreHiddenShownMovedClosedAndRemovedAndAMoveIsNotRepeated()
        {
            // B is hidden and then shown again, so its head has no hidden flag. Position, Close
            // and Display act on the part that ExistingWebPart found.
            string output = ProvisioningTests.Provision<HostedProvisioningJob>(Page(string.Empty,
                "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"A\" Zone=\"Left\"/><a:WebPart Type=\"CONTENTEDITOR\" Title=\"B\" Zone=\"Left\" ZoneIndex=\"1\"/>"
                + "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"C\"/><a:WebPart Type=\"SCRIPTEDITOR\" Title=\"D\"/>"
                + "<a:WebPart Type=\"SCRIPTEDITOR\" Title=\"E\"/>"
                + "<a:WebPart-Hide Title=\"A\"/><a:WebPart-Hide Title=\"B\"/><a:WebPart-Show Title=\"B\"/>"
                + "<a:WebPart-Move Title=\"C\" ToZone=\"Right\" ToZoneIndex=\"4\"/>"
                + "<a:ExistingWebPart Title=\"D\"><a:WebPart-Position Zone=\"Right\" ZoneIndex=\"5\"/><a:WebPart-Close Close=\"true\"/><a:WebPart-Display Hidden=\"true\"/></a:ExistingWebPart>"
                + "<a:WebPart-Remove Title=\"E\"/><a:ExistingWebPart Title=\"B\"><a:WebPart-Settings ExportMode=\"All\"/></a:ExistingWebPart>"), true);
            Assert.StartsWith("\"A\" zone Left#0 hidden\n", Part(output, "A"));
            Assert.Equal("\"B\" zone Left#1\n          ExportMode = All\n", Part(output, "B"));
            Assert.StartsWith("\"C\" zone Right#4\n", Part(output, "C"));
            Assert.StartsWith("\"D\" zone Right#5 hidden closed\n", Part(output, "D"));
            Assert.DoesNotContain("\"E\" zone", output);
            // The Position result shows that on the repeated run D was already at Right#5, so it
            // was not moved again.
            Assert.Contains("Result of action WebPart-Position: [NoChange] Webpart already D in Right#5", output);
        }

        [Fact]
        public void ARelatedWebPartIsConnectedToTheListViewOnThePageThroughItsLookupOnce()
        {
            // {0} is both the field's internal name and its title; the lookup points at Title in
            // Lists/Projects.
            string lookup = "<a:List-Field Name=\"{0}\" Title=\"{0}\" Type=\"Lookup\" LookupList=\"Lists/Projects\" LookupField=\"Title\"/>";
            // Tasks names its lookup through RelatedField, while Notes gives none and is still
            // connected through its Parent lookup to Projects.
            string output = ProvisioningTests.Provision<HostedProvisioningJob>(Page(Projects + "<a:List Url=\"Lists/Tasks\" ListType=\"100\" Title=\"Tasks\">" + string.Format(lookup, "Project") + "</a:List>"
                + "<a:List Url=\"Lists/Notes\" ListType=\"100\" Title=\"Notes\">" + string.Format(lookup, "Parent") + "</a:List>",
                "<a:WebPart List=\"Lists/Projects\" Zone=\"Right\"/>"
                + "<a:RelatedWebPart List=\"Lists/Tasks\" Zone=\"Right\" ZoneIndex=\"1\" RelatedField=\"Project\"/>"
                + "<a:RelatedWebPart List=\"Lists/Notes\" Zone=\"Right\" ZoneIndex=\"2\"/>"), true);
            // Each part's id is taken from its dump line, so the connection lines can be matched
            // whatever ids the page gave them.
            string projects = Regex.Match(output, "web part (\\S+) XsltListViewWebPart \"Projects\"").Groups[1].Value;
            string tasks = Regex.Match(output, "web part (\\S+) XsltListViewWebPart \"Tasks\"").Groups[1].Value;
            string notes = Regex.Match(output, "web part (\\S+) XsltListViewWebPart \"Notes\"").Groups[1].Value;
            Assert.Contains("connection " + projects + " DFWP Row Provider ID -> " + tasks + " DFWP Filter Consumer ID fields ID -> Project\n", output);
            Assert.Contains("connection " + projects + " DFWP Row Provider ID -> " + notes + " DFWP Filter Consumer ID fields ID -> Parent\n", output);
            // Two connections after the repeated run, so none was added twice.
            Assert.Equal(2, Regex.Matches(output, "        connection ").Count);
        }

        [Fact]
        public void TargetAudiencesReplaceOrExtendTheKindsGivenOnWebPartsNavigationNodesAndItems()
        {
            // A part imported from a v3 web part definition: {0} is the title, {1} the stored
            // AuthorizationFilter and {2} the nested actions.
            string imported = "<a:WebPart Title=\"{0}\" Zone=\"Left\"><Definition><![CDATA[<webParts><webPart xmlns=\"http://schemas.microsoft.com/WebPart/v3\">"
                + "<metaData><type name=\"Microsoft.SharePoint.WebPartPages.ContentEditorWebPart, Microsoft.SharePoint\"/></metaData><data><properties>"
                + "<property name=\"AuthorizationFilter\">{1}</property></properties></data></webPart></webParts>]]></Definition>{2}</a:WebPart>";
            // The item's groups include Nobody, yet the expected value holds only Team Site
            // Members. The node stores its audiences in the Audience property. Page's leading
            // <Actions> is cut off so the page actions continue this Actions element, which Page
            // then closes.
            string output = ProvisioningTests.Provision<HostedProvisioningJob>("<Actions><a:List Url=\"Lists/Tasks\" ListType=\"100\" Title=\"Tasks\">"
                + "<a:List-Field Id=\"61cbb965-1e04-4273-b658-eedaa662f48d\" Name=\"Target_x0020_Audiences\" Title=\"Target Audiences\" Type=\"Note\"/>"
                + "<a:ListItem Title=\"Task\"><a:TargetAudiences Groups=\"Team Site Members;Nobody\"/></a:ListItem></a:List>"
                + "<a:QuicklaunchNavigation><a:NavigationNode Title=\"Tasks\" Url=\"/Lists/Tasks/AllItems.aspx\"><a:TargetAudiences Audiences=\"aud1;aud2\"/></a:NavigationNode></a:QuicklaunchNavigation>"
                + Page(string.Empty, string.Format(imported, "Old format", "'aud1','aud2'", "<a:TargetAudiences Replace=\"false\" Groups=\"Team Site Owners\"/>")
                + string.Format(imported, "New format", "aud1;;cn=a;;Team Site Owners", "<a:TargetAudiences Groups=\"Team Site Members\"/>")).Substring("<Actions>".Length), false);
            Assert.Contains("Target_x0020_Audiences = ;;;;Team Site Members\n", output);
            Assert.Contains("node \"Tasks\" /Lists/Tasks/AllItems.aspx\n        property Audience = aud1,aud2;;;;\n", output);
            // Old format: the quoted list 'aud1','aud2' is read as audiences, and Replace false
            // adds the group beside them.
            Assert.Contains("AuthorizationFilter = aud1,aud2;;;;Team Site Owners\n", Part(output, "Old format"));
            // New format: the given group replaces Team Site Owners, while the audience and
            // distribution list parts stay.
            Assert.Contains("AuthorizationFilter = aud1;;cn=a;;Team Site Members\n", Part(output, "New format"));
        }
    }
}
