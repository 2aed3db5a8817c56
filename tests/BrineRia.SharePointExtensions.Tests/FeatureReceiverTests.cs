namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using BrineRia.Common.Tests;
    using Xunit;

    /// <summary>
    /// Runs the host on a hive with the features of 003 and the user's data of each feature (file copy, web.config patch,
    /// site provisioning, a module); returns the host's output, then the files of the web root and layouts, and web.config.
    /// </summary>
    public sealed class FeatureJob : MarshalByRefObject, IDomainJob
    {
        private sealed class Hive : HostJob
        {
            protected override void Prepare(string dir)
            {
                string root = SharePointHost.Program.FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
                SharePointHost.Program.CopyDirectory(Path.Combine(root, "003_BrineRiaSPExUtils", "TEMPLATE"), Path.Combine(dir, "TEMPLATE"));
                string setup = Path.Combine(dir, "TEMPLATE", "FEATURES", "BrineRia.Setup");
                Directory.CreateDirectory(Path.Combine(setup, "files", "layouts"));
                File.WriteAllText(Path.Combine(setup, "files", "a.txt"), "app data");
                File.WriteAllText(Path.Combine(setup, "files", "layouts", "page.txt"), "layout page");
                File.WriteAllText(Path.Combine(setup, "filecopy.xml"), "<files root=\"%spsetup%/TEMPLATE/FEATURES/BrineRia.Setup/files\" zone=\"Default\">"
                    + "<file src=\"a.txt\" dest=\"%wwwroot%/App_Data/a.txt\"/><folder src=\"layouts\" dest=\"%spsetup%/TEMPLATE/LAYOUTS/Demo\"/></files>");
                File.WriteAllText(Path.Combine(setup, "webconfig.xml"), "<actions owner=\"Demo\"><add name=\"system.web\" path=\"configuration\" modtype=\"EnsureSection\" sequence=\"1\"/>"
                    + "<add name=\"compilation\" path=\"configuration/system.web\" sequence=\"2\"><compilation debug=\"false\"/></add>"
                    + "<add name=\"debug\" path=\"configuration/system.web/compilation\" modtype=\"EnsureAttribute\" value=\"true\" sequence=\"3\"/>"
                    + "<add name=\"add[@key='Demo']\" path=\"configuration/appSettings\" eval=\"r\"><add key=\"Demo\" value=\"@SETUPPATH@\"/></add></actions>");
                File.Copy(Path.Combine(setup, "webconfig.xml"), Path.Combine(dir, "TEMPLATE", "FEATURES", "BrineRia.WebConfigMod", "webconfig.xml"));
                Directory.CreateDirectory(Path.Combine(dir, "wwwroot"));
                File.WriteAllText(Path.Combine(dir, "wwwroot", "web.config"), "<configuration><appSettings/></configuration>");
            }
        }

        public string Run(string dir, string commands)
        {
            string current = Directory.GetCurrentDirectory();
            StringBuilder result = new StringBuilder();
            try
            {
                // the web application's folder is the current one outside ASP.NET
                Directory.CreateDirectory(Path.Combine(dir, "wwwroot"));
                Directory.SetCurrentDirectory(Path.Combine(dir, "wwwroot"));
                result.Append(new Hive().Run(dir, commands));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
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
        public static int Updated;

        public override void ItemUpdated(Microsoft.SharePoint.SPItemEventProperties properties)
        {
            Updated++;
        }
    }

    /// <summary>
    /// Runs the host's commands, then the library calls of the setup job (queueing the definition written to setup.xml
    /// and running the job) and of the event receiver disabler; returns the host's output and what the calls gave.
    /// </summary>
    public sealed class LibraryJob : MarshalByRefObject, IDomainJob
    {
        public string Run(string dir, string commands)
        {
            StringBuilder result = new StringBuilder(new ProvisioningJob().Run(dir, commands));
            Microsoft.SharePoint.SPSite site = new Microsoft.SharePoint.SPSite("http://localhost/");
            Microsoft.SharePoint.SPList list = site.RootWeb.Lists[site.RootWeb.Lists.Add("Tasks", "", Microsoft.SharePoint.SPListTemplateType.GenericList)];
            list.EventReceivers.Add(Microsoft.SharePoint.SPEventReceiverType.ItemUpdated, typeof(CountingReceiver).Assembly.FullName, typeof(CountingReceiver).FullName);
            Microsoft.SharePoint.SPListItem item = list.Items.Add();
            item.Update();
            EventReceiverDisabler.ItemUpdate(item);
            result.AppendLine("updated disabled " + CountingReceiver.Updated);
            item.Update();
            result.AppendLine("updated enabled " + CountingReceiver.Updated);

            File.WriteAllText(Path.Combine(dir, "setup.xml"), "<Setup xmlns=\"urn:brineria-provisioning\" xmlns:a=\"urn:brineria-provisioning:actions\" name=\"Job\" version=\"1.0\">"
                + "<Actions><a:WebProperty Key=\"fromJob\" Value=\"yes\"/></Actions></Setup>");
            using (SharePointContext spctx = SharePointContext.OpenAsSystem("http://localhost/"))
            {
                result.AppendLine("queued " + Provisioning.Jobs.SetupJobProcessor.StartJob(spctx, Provisioning.SetupProvisioner.Read(Path.Combine(dir, "setup.xml"))));
            }
            result.AppendLine("work items " + Microsoft.SharePoint.SPWorkItemCollection.GetWorkItemCount(site.ContentDatabase, new Guid("5895B677-6D52-41E0-938E-AA8C65DDAB29")));
            foreach (Microsoft.SharePoint.Administration.SPJobDefinition job in site.WebApplication.JobDefinitions)
            {
                job.RunNow();
            }
            result.AppendLine("work items " + Microsoft.SharePoint.SPWorkItemCollection.GetWorkItemCount(site.ContentDatabase, new Guid("5895B677-6D52-41E0-938E-AA8C65DDAB29")));
            return result.AppendLine("fromJob " + site.RootWeb.Properties["fromJob"]).ToString();
        }
    }

    public class FeatureReceiverTests
    {
        private static string Host(string commands)
        {
            return ConfiguredDomain.Run<FeatureJob>("", "", "", commands);
        }

        [Fact]
        public void SetupJobIsInstalledUnderItsNameAndProcessesTheQueuedDefinitions()
        {
            string output = ConfiguredDomain.Run<LibraryJob>("", "", "", "activate BrineRia.SetupJob dump");
            Assert.Contains("job BrineRia.SetupJob \"BrineRia Setup Job\"", output);
            Assert.Contains("queued True", output);
            Assert.Contains("work items 1", output);
            Assert.Contains("work items 0", output);
            Assert.Contains("fromJob yes", output);
        }

        [Fact]
        public void ItemEventsDoNotFireInsideTheDisablerScope()
        {
            string output = ConfiguredDomain.Run<LibraryJob>("", "", "", "dump");
            Assert.Contains("updated disabled 0", output);
            Assert.Contains("updated enabled 1", output);
        }

        [Fact]
        public void SetupFeatureCopiesFilesAndPatchesWebConfigUntilDeactivated()
        {
            string output = Host("activate BrineRia.Setup upgrade BrineRia.Setup webconfig upgrade BrineRia.Setup filecopy");
            Assert.Contains("file wwwroot/App_Data/a.txt", output);
            Assert.Contains("file TEMPLATE/LAYOUTS/Demo/page.txt", output);
            Assert.Contains("<system.web><compilation debug=\"true\" /></system.web>", output);
            Assert.Equal(1, output.Split(new[] { "<compilation" }, StringSplitOptions.None).Length - 1);

            output = Host("activate BrineRia.Setup deactivate BrineRia.Setup");
            Assert.DoesNotContain("App_Data/a.txt", output);
            Assert.DoesNotContain("LAYOUTS/Demo/page.txt", output);
            Assert.DoesNotContain("compilation", output);
            Assert.DoesNotContain("key=\"Demo\"", output);
        }

        [Fact]
        public void FileCopyByJobHappensWhenTheJobRuns()
        {
            string output = Host("activate BrineRia.SetupFileCopy filecopy.Method=job filecopy.File=%spsetup%/TEMPLATE/FEATURES/BrineRia.Setup/filecopy.xml dump");
            Assert.Contains("job BrineRia.SetupFileCopy.", output);
            Assert.DoesNotContain("App_Data/a.txt", output);

            output = Host("activate BrineRia.SetupFileCopy filecopy.Method=job filecopy.File=%spsetup%/TEMPLATE/FEATURES/BrineRia.Setup/filecopy.xml job BrineRia.SetupFileCopy.bb13030b-e1db-4b92-a5e7-53c6642e1e91");
            Assert.Contains("file wwwroot/App_Data/a.txt", output);
        }

        [Fact]
        public void WebConfigModificationsReplaceTokensAndGoOnDeactivation()
        {
            string output = Host("activate BrineRia.WebConfigMod");
            Assert.Contains("<add key=\"Demo\" value=\"" + Path.GetTempPath().TrimEnd('/'), output);
            Assert.DoesNotContain("@SETUPPATH@", output);

            output = Host("activate BrineRia.WebConfigMod deactivate BrineRia.WebConfigMod");
            Assert.DoesNotContain("key=\"Demo\"", output);
        }
    }
}
