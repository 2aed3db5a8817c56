/*
 * Runs the feature receivers and helpers of BrineRia.SharePointExtensions end to end: file copy,
 * web.config modification, site provisioning fixups, event receiver repointing and disabling, and
 * deleting and restoring module files. FeatureHive writes each feature's data files into a hive
 * and creates a web root holding a minimal web.config. FeatureJob runs the host there and appends
 * a listing of every .txt file and the final web.config, so tests can check files and
 * configuration in one string. LibraryJob instead calls the SharePoint object model directly after
 * the host's commands, with CountingReceiver showing whether item events fire.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using BrineRia.Common.Tests;
    using Xunit;

    /// <summary>
    /// The features of BrineRia.SharePointExtensions with the user's data of each: file copy, web.config patch, site provisioning, a definition that
    /// registers event receivers, modules; and a web root with its web.config.
    /// </summary>
    public sealed class FeatureHive : HostJob
    {
        protected override void Prepare(string dir)
        {
            ProvisioningJob.CopyTemplates(dir);
            // The files folder is the root named in filecopy.xml; the expected listing shows
            // %spsetup% resolving to the hive and %wwwroot% to the web root.
            string setup = Path.Combine(dir, "TEMPLATE", "FEATURES", "BrineRia.Setup");
            Directory.CreateDirectory(Path.Combine(setup, "files", "layouts"));
            File.WriteAllText(Path.Combine(setup, "files", "a.txt"), "app data");
            File.WriteAllText(Path.Combine(setup, "files", "layouts", "page.txt"), "layout page");
            File.WriteAllText(Path.Combine(setup, "filecopy.xml"), "<files root=\"%spsetup%/TEMPLATE/FEATURES/BrineRia.Setup/files\" zone=\"Default\">"
                + "<file src=\"a.txt\" dest=\"%wwwroot%/App_Data/a.txt\"/><folder src=\"layouts\" dest=\"%spsetup%/TEMPLATE/LAYOUTS/Demo\"/></files>");
            // Steps run by sequence: ensure system.web, add compilation with debug=false, then
            // force debug to true. The appSettings entry is found by the name XPath
            // add[@key='Demo'], and its @SETUPPATH@ token is replaced when applied.
            File.WriteAllText(Path.Combine(setup, "webconfig.xml"), "<actions owner=\"Demo\"><add name=\"system.web\" path=\"configuration\" modtype=\"EnsureSection\" sequence=\"1\"/>"
                + "<add name=\"compilation\" path=\"configuration/system.web\" sequence=\"2\"><compilation debug=\"false\"/></add>"
                + "<add name=\"debug\" path=\"configuration/system.web/compilation\" modtype=\"EnsureAttribute\" value=\"true\" sequence=\"3\"/>"
                + "<add name=\"add[@key='Demo']\" path=\"configuration/appSettings\" eval=\"r\"><add key=\"Demo\" value=\"@SETUPPATH@\"/></add></actions>");
            // File.Copy creates no folders, so BrineRia.WebConfigMod's folder must already come
            // from CopyTemplates.
            File.Copy(Path.Combine(setup, "webconfig.xml"), Path.Combine(dir, "TEMPLATE", "FEATURES", "BrineRia.WebConfigMod", "webconfig.xml"));
            Directory.CreateDirectory(Path.Combine(dir, "wwwroot"));
            File.WriteAllText(Path.Combine(dir, "wwwroot", "web.config"), "<configuration><appSettings/></configuration>");
            string features = Path.Combine(dir, "TEMPLATE", "FEATURES");
            Directory.CreateDirectory(Path.Combine(features, "BrineRia.SetupOnInstall"));
            // SetupOnInstall copies Setup's feature.xml with the Id prefix changed, so it is a
            // distinct feature, and with copying moved from activation to installation; Replace
            // leaves the text as it is where a pattern does not occur.
            File.WriteAllText(Path.Combine(features, "BrineRia.SetupOnInstall", "feature.xml"), File.ReadAllText(Path.Combine(setup, "feature.xml"))
                .Replace("042ab32a", "142ab32a").Replace("OnInstall\" Value=\"false", "OnInstall\" Value=\"true").Replace("OnActivate\" Value=\"true", "OnActivate\" Value=\"false"));
            File.WriteAllText(Path.Combine(features, "BrineRia.SetupOnInstall", "filecopy.xml"), "<files root=\"%spsetup%/TEMPLATE/FEATURES/BrineRia.Setup/files\">"
                + "<folder src=\"layouts\" dest=\"%spsetup%/TEMPLATE/LAYOUTS/Installed\"/></files>");
            // Site provisioning sets the web property region, records core.css as customized,
            // creates Documents with the Id given here, and fixes dv.aspx in a web part zone and
            // out.aspx outside one; LibraryJob checks that the new list's ID replaces that Id in
            // both.
            File.WriteAllText(Path.Combine(features, "BrineRia.SiteProvisioning", "SiteProvisioning.xml"), "<SiteProvisioning>"
                + "<WebProperties><Property Key=\"region\" Value=\"North\"/></WebProperties>" + "<CustomizedCssFiles><File Name=\"core.css\"/></CustomizedCssFiles>"
                + "<ListInstances><List Id=\"11111111-2222-3333-4444-555555555555\" Title=\"Documents\"/></ListInstances>"
                + "<FixupFiles><FixupFile RelativePath=\"dv.aspx\" DataViewInZone=\"TRUE\"/><FixupFile RelativePath=\"out.aspx\" DataViewOutZone=\"TRUE\"/></FixupFiles></SiteProvisioning>");
            // The same receiver is registered on the web and on two lists, so the upgrade test can
            // show that only the web and the lists it names get the new assembly.
            string receiver = "<a:EventReceivers><a:EventReceiver Type=\"BrineRia.SharePointExtensions.EventReceiverDisabler+EventReceiverDisablerEventReceiver\""
                + " Assembly=\", BrineRia.SharePointExtensions\" EventTypes=\"ItemUpdated\"/></a:EventReceivers>";
            File.WriteAllText(Path.Combine(features, "BrineRia.Provisioning", "receivers.xml"), "<Setup xmlns=\"urn:brineria-provisioning\""
                + " xmlns:a=\"urn:brineria-provisioning:actions\" name=\"Receivers\" version=\"1.0\"><Actions>" + receiver
                + "<a:List Url=\"Tasks\" ListType=\"100\" Title=\"Tasks\">" + receiver + "</a:List><a:List Url=\"Notes\" ListType=\"100\" Title=\"Notes\">"
                + receiver + "</a:List></Actions></Setup>");
            Directory.CreateDirectory(Path.Combine(features, "BrineRia.DeleteElements", "Pages"));
            File.WriteAllText(Path.Combine(features, "BrineRia.DeleteElements", "Pages", "hello.aspx"), "hello");
            File.WriteAllText(Path.Combine(features, "BrineRia.DeleteElements", "Pages", "keep.aspx"), "keep");
            // Two modules put hello.aspx and keep.aspx into SitePages, so deleting by module name
            // removes one file and keeps the other.
            File.WriteAllText(Path.Combine(features, "BrineRia.DeleteElements", "elements.xml"), "<Elements xmlns=\"http://schemas.microsoft.com/sharepoint/\">"
                + "<Module Name=\"Pages\" Url=\"SitePages\" Path=\"Pages\"><File Url=\"hello.aspx\" Type=\"GhostableInLibrary\"/></Module>"
                + "<Module Name=\"Other\" Url=\"SitePages\" Path=\"Pages\"><File Url=\"keep.aspx\" Type=\"GhostableInLibrary\"/></Module></Elements>");
        }
    }

    /// <summary>
    /// Runs the host on the <see cref="FeatureHive"/>; returns the host's output, then the files of the hive and web root,
    /// and web.config.
    /// </summary>
    public sealed class FeatureJob : MarshalByRefObject, IDomainJob
    {
        public string Run(string dir, string commands)
        {
            // The current directory is process-wide, so finally restores it even if the host
            // throws.
            string current = Directory.GetCurrentDirectory();
            StringBuilder result = new StringBuilder();
            try
            {
                // the web application's folder is the current one outside ASP.NET
                Directory.CreateDirectory(Path.Combine(dir, "wwwroot"));
                Directory.SetCurrentDirectory(Path.Combine(dir, "wwwroot"));
                result.Append(new FeatureHive().Run(dir, commands));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
            // Cutting dir's length plus one separator makes paths relative, with '/' as separator;
            // dir/wwwroot/App_Data/a.txt becomes "file wwwroot/App_Data/a.txt".
            foreach (string file in Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories))
            {
                result.AppendLine("file " + file.Substring(dir.Length + 1).Replace('\\', '/'));
            }
            return result.Append(File.ReadAllText(Path.Combine(dir, "wwwroot", "web.config"))).ToString();
        }
    }

    /// <summary>
    /// Counts the item updates it is told of.
    /// </summary>
    public sealed class CountingReceiver : Microsoft.SharePoint.SPItemEventReceiver
    {
        /// <summary>
        /// Static, so the count outlives the receiver instances SharePoint creates; LibraryJob
        /// reads it after each update.
        /// </summary>
        public static int Updated;

        public override void ItemUpdated(Microsoft.SharePoint.SPItemEventProperties properties)
        {
            Updated++;
        }
    }

    /// <summary>
    /// Runs the host's commands, then the library calls of the event receiver disabler and the feature receivers;
    /// returns the host's output and what the calls gave.
    /// </summary>
    public sealed class LibraryJob : MarshalByRefObject, IDomainJob
    {
        public string Run(string dir, string commands)
        {
            StringBuilder result = new StringBuilder(new FeatureHive().Run(dir, commands));
            Microsoft.SharePoint.SPSite site = new Microsoft.SharePoint.SPSite("http://localhost/");
            Microsoft.SharePoint.SPList list = site.RootWeb.Lists[site.RootWeb.Lists.Add("Tasks", "", Microsoft.SharePoint.SPListTemplateType.GenericList)];
            list.EventReceivers.Add(Microsoft.SharePoint.SPEventReceiverType.ItemUpdated, typeof(CountingReceiver).Assembly.FullName, typeof(CountingReceiver).FullName);
            Microsoft.SharePoint.SPListItem item = list.Items.Add();
            // This Update stores the new item. The expected 0 after the disabled update shows that
            // neither it nor the update inside EventReceiverDisabler fired ItemUpdated, and the
            // next plain Update raises the count to 1.
            item.Update();
            EventReceiverDisabler.ItemUpdate(item);
            result.AppendLine("updated disabled " + CountingReceiver.Updated);
            item.Update();
            result.AppendLine("updated enabled " + CountingReceiver.Updated);

            Microsoft.SharePoint.SPWeb web = site.RootWeb;
            // dv.aspx gets a data view whose binding, data source and XSL all carry the Documents
            // Id from SiteProvisioning.xml, and out.aspx carries it as text; both pages and
            // core.css exist before the feature below is activated.
            Microsoft.SharePoint.SPFile page = web.Files.Add("dv.aspx", Encoding.UTF8.GetBytes("<html/>"));
            Microsoft.SharePoint.WebPartPages.DataFormWebPart dataView = new Microsoft.SharePoint.WebPartPages.DataFormWebPart();
            dataView.ParameterBindings = "<ParameterBinding Name=\"ListID\" DefaultValue=\"{11111111-2222-3333-4444-555555555555}\"/>";
            dataView.DataSourcesString = dataView.Xsl = "11111111-2222-3333-4444-555555555555";
            page.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared).AddWebPart(dataView, "Main", 0);
            web.Files.Add("_styles/core.css", Encoding.UTF8.GetBytes("body {}"));
            web.Files.Add("out.aspx", Encoding.UTF8.GetBytes("<div list=\"11111111-2222-3333-4444-555555555555\"/>"));
            // Activating this feature runs the site provisioning; the lines written next are what
            // the data view and list ID test checks.
            web.Features.Add(new Guid("83847404-3324-49f8-a962-4107b0369dad"));
            foreach (Microsoft.SharePoint.WebPartPages.DataFormWebPart part in page.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared).WebParts)
            {
                result.AppendLine("data view " + part.ParameterBindings + part.DataSourcesString + part.Xsl);
            }
            result.AppendLine("out of zone " + Encoding.UTF8.GetString(web.GetFile("out.aspx").OpenBinary()));
            result.AppendLine("documents " + web.Lists["Documents"].ID + " region " + web.Properties["region"] + " css " + web.AllProperties["__CustomizedCss"]);

            // The feature added here deploys SitePages/hello.aspx and keep.aspx. Both are changed,
            // then the RevertElements upgrade with ModulesToDelete=Pages restores only hello.aspx,
            // so hello reads "hello" and keep stays "changed".
            web.Features.Add(new Guid("d45a47e5-ddd9-48ec-b892-26c61c1a6a20"));
            web.GetFile("SitePages/hello.aspx").SaveBinary(Encoding.UTF8.GetBytes("changed"));
            web.GetFile("SitePages/keep.aspx").SaveBinary(Encoding.UTF8.GetBytes("changed"));
            web.Features[new Guid("d45a47e5-ddd9-48ec-b892-26c61c1a6a20")].Upgrade("RevertElements", new System.Collections.Generic.Dictionary<string, string> { { "ModulesToDelete", "Pages" } });
            result.AppendLine("hello " + Encoding.UTF8.GetString(web.GetFile("SitePages/hello.aspx").OpenBinary()));
            return result.AppendLine("keep " + Encoding.UTF8.GetString(web.GetFile("SitePages/keep.aspx").OpenBinary())).ToString();
        }
    }

    public class FeatureReceiverTests
    {
        private static string Host(string commands)
        {
            // Runs FeatureJob with no extra configuration, so the result is the host's log and
            // dump, the file listing and web.config.
            return ConfiguredDomain.Run<FeatureJob>("", "", "", commands);
        }

        [Fact]
        public void ItemEventsDoNotFireInsideTheDisablerScope()
        {
            string output = ConfiguredDomain.Run<LibraryJob>("", "", "", "dump");
            Assert.Contains("updated disabled 0", output);
            Assert.Contains("updated enabled 1", output);
        }

        [Fact]
        public void SiteProvisioningSetsWebPropertiesAndPutsTheListIdsIntoDataViews()
        {
            string output = ConfiguredDomain.Run<LibraryJob>("", "", "", "dump");
            // The list ID is the 36 characters after "documents " (10 characters), a GUID without
            // braces; the asserts expect it wherever SiteProvisioning.xml's Id stood.
            string id = output.Substring(output.IndexOf("documents ") + 10, 36);
            Assert.Contains("documents " + id + " region North css core.css", output);
            Assert.Contains("out of zone <div list=\"" + id + "\"/>", output);
            Assert.Contains("data view <ParameterBinding Name=\"ListID\" DefaultValue=\"{" + id + "}\"/>" + id + id, output);
        }

        [Fact]
        public void UpgradeRepointsTheEventReceiversOfTheWebAndOfTheNamedLists()
        {
            string output = Host("activate BrineRia.Provisioning DefinitionPath=receivers.xml activate BrineRia.Upgrade"
                + " upgrade BrineRia.Upgrade EventReceivers Assembly=BrineRia.SharePointExtensions,Version=2.0.0.0,Culture=neutral,PublicKeyToken=null Lists=Tasks dump");
            string upgraded = "event receiver ItemUpdated BrineRia.SharePointExtensions.EventReceiverDisabler+EventReceiverDisablerEventReceiver, BrineRia.SharePointExtensions,Version=2.0.0.0,";
            Assert.Contains("    " + upgraded, output);
            // The Tasks section is the text between its header and the Notes header, so this
            // relies on the dump listing Tasks first; web-level receivers are indented four
            // spaces, list ones six.
            int tasks = output.IndexOf("list \"Tasks\"");
            int notes = output.IndexOf("list \"Notes\"");
            Assert.Contains("      " + upgraded, output.Substring(tasks, notes - tasks));
            Assert.Contains("      event receiver ItemUpdated BrineRia.SharePointExtensions.EventReceiverDisabler+EventReceiverDisablerEventReceiver, BrineRia.SharePointExtensions, Version=1.0.0.0,", output.Substring(notes));
        }

        [Fact]
        public void DeactivationAndUpgradeDeleteTheModuleFilesNamedAndRevertRestoresThem()
        {
            string output = Host("activate BrineRia.DeleteElements ModulesToDelete=Pages dump deactivate BrineRia.DeleteElements dump"
                + " activate BrineRia.DeleteElements upgrade BrineRia.DeleteElements DeleteElements ModulesToDelete=Other FilesToDelete=SitePages/hello.aspx dump");
            // Each dump begins with "farm ", so piece 0 is the log before the first dump and
            // pieces 1 to 3 are the three dumps.
            string[] dumps = output.Split(new[] { "farm " }, StringSplitOptions.None);
            Assert.Contains("file /SitePages/hello.aspx", dumps[1]);
            // Deactivation deleted only the Pages module's file. After re-activation, the upgrade
            // deletes module Other and hello.aspx by path, leaving no file in SitePages.
            Assert.DoesNotContain("file /SitePages/hello.aspx", dumps[2]);
            Assert.Contains("file /SitePages/keep.aspx", dumps[2]);
            Assert.DoesNotContain("file /SitePages/", dumps[3]);

            // A fresh LibraryJob run checks that RevertElements restores a module file's deployed
            // content.
            output = ConfiguredDomain.Run<LibraryJob>("", "", "", "dump");
            Assert.Contains("hello hello", output);
            Assert.Contains("keep changed", output);
        }

        [Fact]
        public void SetupFeatureCopiesFilesAndPatchesWebConfigUntilDeactivated()
        {
            string output = Host("activate BrineRia.Setup upgrade BrineRia.Setup webconfig upgrade BrineRia.Setup filecopy");
            Assert.Contains("file wwwroot/App_Data/a.txt", output);
            Assert.Contains("file TEMPLATE/LAYOUTS/Demo/page.txt", output);
            Assert.Contains("<system.web><compilation debug=\"true\" /></system.web>", output);
            // Split returns one more piece than there are separators, so 2 pieces means exactly
            // one compilation element in web.config.
            Assert.Equal(1, output.Split(new[] { "<compilation" }, StringSplitOptions.None).Length - 1);

            // A new host run: deactivation must undo the copied files and every web.config change,
            // the appSettings entry included.
            output = Host("activate BrineRia.Setup deactivate BrineRia.Setup");
            Assert.DoesNotContain("App_Data/a.txt", output);
            Assert.DoesNotContain("LAYOUTS/Demo/page.txt", output);
            Assert.DoesNotContain("compilation", output);
            Assert.DoesNotContain("key=\"Demo\"", output);
        }

        [Fact]
        public void FileCopyOnInstallIsUndoneOnUninstall()
        {
            // Installing the hive installs SetupOnInstall, whose install copies layouts into
            // LAYOUTS/Installed; uninstalling it removes that copy.
            Assert.Contains("file TEMPLATE/LAYOUTS/Installed/page.txt", Host("dump"));
            Assert.DoesNotContain("file TEMPLATE/LAYOUTS/Installed/page.txt", Host("uninstall BrineRia.SetupOnInstall"));
        }

        [Fact]
        public void FileCopyByJobHappensWhenTheJobRuns()
        {
            // With Method=job, activation only creates a job named BrineRia.SetupFileCopy. plus a
            // GUID, and the copy waits for that job.
            string output = Host("activate BrineRia.SetupFileCopy filecopy.Method=job filecopy.File=%spsetup%/TEMPLATE/FEATURES/BrineRia.Setup/filecopy.xml dump");
            Assert.Contains("job BrineRia.SetupFileCopy.", output);
            Assert.DoesNotContain("App_Data/a.txt", output);

            // This second host run runs the job by that name, and the file appears.
            output = Host("activate BrineRia.SetupFileCopy filecopy.Method=job filecopy.File=%spsetup%/TEMPLATE/FEATURES/BrineRia.Setup/filecopy.xml job BrineRia.SetupFileCopy.bb13030b-e1db-4b92-a5e7-53c6642e1e91");
            Assert.Contains("file wwwroot/App_Data/a.txt", output);
        }

        [Fact]
        public void WebConfigModificationsReplaceTokensAndGoOnDeactivation()
        {
            string output = Host("activate BrineRia.WebConfigMod");
            // @SETUPPATH@ becomes a path under the temp folder; GetTempPath ends in a separator,
            // which TrimEnd drops so the prefix still matches.
            Assert.Contains("<add key=\"Demo\" value=\"" + Path.GetTempPath().TrimEnd('/'), output);
            Assert.DoesNotContain("@SETUPPATH@", output);

            output = Host("activate BrineRia.WebConfigMod deactivate BrineRia.WebConfigMod");
            Assert.DoesNotContain("key=\"Demo\"", output);
        }
    }
}
