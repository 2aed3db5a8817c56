/*
 * Runs a provisioning definition inside the test host and returns the dump and the trace.
 * Provision builds the Setup document from a fragment and a command line of activate, then an
 * optional upgrade, then dump. RunWithSections writes the files into a fresh temporary folder and
 * runs the job in a configured domain with logging and a trace listener, then deletes the folder.
 * The tests at the end cover parameters, global values, includes, conditions and the OnError
 * levels.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.IO;
    using BrineRia.Common.Tests;
    using Xunit;

    /// <summary>
    /// Copies the features of BrineRia.SharePointExtensions and of the stand-in (TEMPLATE/FEATURES) into the hive, as the host does.
    /// </summary>
    public sealed class ProvisioningJob : HostJob
    {
        /// <summary>
        /// The host calls Prepare with its hive folder before it runs the commands.
        /// </summary>
        protected override void Prepare(string dir)
        {
            CopyTemplates(dir);
        }

        /// <summary>
        /// Both TEMPLATE trees are copied into the same dir/TEMPLATE, the library's first, so the
        /// hive holds the provisioning feature and the platform's feature folders together.
        /// </summary>
        internal static void CopyTemplates(string dir)
        {
            string root = SharePointHost.Program.FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
            SharePointHost.Program.CopyDirectory(Path.Combine(root, "BrineRia.SharePointExtensions", "TEMPLATE"), Path.Combine(dir, "TEMPLATE"));
            SharePointHost.Program.CopyDirectory(Path.Combine(root, "stubs", "Microsoft.SharePoint", "TEMPLATE"), Path.Combine(dir, "TEMPLATE"));
        }
    }

    public class ProvisioningTests
    {
        /// <summary>
        /// The Setup root declares the namespaces behind the a:, c:, p: and v: prefixes. Its name
        /// Demo appears in messages such as "Prerequisites for Demo missing", and other tests
        /// replace it to change the setup's name.
        /// </summary>
        internal const string Head = "<Setup xmlns=\"urn:brineria-provisioning\" xmlns:a=\"urn:brineria-provisioning:actions\" xmlns:c=\"urn:brineria-provisioning:conditions\" xmlns:p=\"urn:brineria-provisioning:parameters\" xmlns:v=\"urn:brineria-provisioning:values\" name=\"Demo\" version=\"1.0\">";

        /// <summary>
        /// Writes the definition (and the other files) into a folder of their own, activates the provisioning feature with it,
        /// runs its upgrade action setup once more when asked and dumps the site; returns the host's output and the trace.
        /// </summary>
        internal static string Provision(string definition, bool twice, params string[] files)
        {
            return Provision<ProvisioningJob>(definition, twice, files);
        }

        /// <summary>
        /// <see cref="Provision(string, bool, string[])"/> with another job that runs the host.
        /// </summary>
        internal static string Provision<TJob>(string definition, bool twice, params string[] files) where TJob : MarshalByRefObject, IDomainJob
        {
            // The files array holds pairs of name and content; setup.xml with the wrapped
            // definition takes the first pair and the caller's pairs follow.
            string[] all = new string[files.Length + 2];
            all[0] = "setup.xml";
            all[1] = Head + definition + "</Setup>";
            files.CopyTo(all, 2);
            // DefinitionParameters=setup. makes web properties with that prefix override parameter
            // defaults. The upgrade runs the setup once more, and dump comes last, so the output
            // shows the site after all runs.
            return Run<TJob>("activate BrineRia.Provisioning DefinitionPath=$DEF/setup.xml DefinitionParameters=setup."
                + (twice ? " upgrade BrineRia.Provisioning setup" : string.Empty) + " dump", all);
        }

        /// <summary>
        /// Writes the files (name, content, ...) into a folder ($DEF in the commands), runs the job there with the trace of the provisioning tests.
        /// </summary>
        internal static string Run<TJob>(string commands, params string[] files) where TJob : MarshalByRefObject, IDomainJob
        {
            return RunWithSections<TJob>(string.Empty, commands, files);
        }

        /// <summary>
        /// <see cref="Run"/> with configuration sections (configSections first, then the sections) at the head of the configuration.
        /// </summary>
        internal static string RunWithSections<TJob>(string sections, string commands, params string[] files) where TJob : MarshalByRefObject, IDomainJob
        {
            // A new folder for each run keeps parallel or repeated tests from sharing definition
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "brineria-def-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The files are read in name and content pairs; an odd count would index past the end.
            for (int i = 0; i < files.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
            }
            try
            {
                // The logging settings and the trace listener writing to $DIR/trace.log are given
                // to the job's domain; only $DEF is replaced here, with the definition folder.
                return ConfiguredDomain.Run<TJob>(
                    "<add key=\"BrineRia.Logging.Factory\" value=\"default\"/><add key=\"BrineRia.Logging.Simple.Format\" value=\"{3}\"/>",
                    "<add name=\"BrineRia.Logging.Simple\" value=\"3\"/>",
                    "<add name=\"trace\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"$DIR/trace.log\"/>",
                    commands.Replace("$DEF", folder), sections);
            }
            finally
            {
                // The folder is deleted even when the run throws.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FeatureRunsTheDefinitionAndASecondRunChangesNothing()
        {
            // The list title comes from a global value referenced by refid, and the property value
            // from a parameter default.
            string output = Provision("<Parameters><p:String name=\"Department\" Value=\"Sales\"/></Parameters>"
                + "<GlobalValues><v:String refid=\"listTitle\" Value=\"Project list\"/></GlobalValues><Actions>"
                + "<a:WebProperty Key=\"department\" Value=\"$SetupParameter:Department\"/>"
                + "<a:List Url=\"Projects\" ListType=\"100\"><Title><v:String ref=\"listTitle\"/></Title><a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/>"
                + "<a:ListItem Title=\"First project\"/></a:List></Actions>", true);
            Assert.Contains("property department = Sales", output);
            Assert.Contains("list \"Project list\" GenericList items 1", output);
            Assert.Contains("field Budget \"Budget\" Number", output);
            Assert.Contains("Result of action List: [Updated]", output);
            Assert.Contains("Result of action List: [NoChange]", output);
        }

        [Fact]
        public void IncludesAreReadAndWebPropertiesOverrideParameterDefaults()
        {
            // The include is read in place, so its WebProperty sets setup.Department before the
            // action that uses the parameter. By the second run the parameter takes Marketing from
            // that prefixed web property instead of its default Sales. The dump lower-cases the
            // keys.
            string output = Provision("<Parameters><p:String name=\"department\" Value=\"Sales\"/></Parameters><Actions>"
                + "<Include href=\"more.xml\"/><a:WebProperty Key=\"department\" Value=\"$SetupParameter:department\"/></Actions>", true,
                "more.xml", "<a:WebProperty xmlns:a=\"urn:brineria-provisioning:actions\" Key=\"setup.Department\" Value=\"Marketing\"/>");
            Assert.Contains("property setup.department = Marketing", output);
            Assert.Contains("property department = Marketing", output);
        }

        [Fact]
        public void ConditionsInsideAnActionDecideWhetherItRuns()
        {
            // Not inverts HasList, so the first property is skipped because Documents exists; Or
            // needs only one of its conditions, so the second property is set.
            string output = Provision("<Actions>"
                + "<a:WebProperty Key=\"skipped\" Value=\"1\"><c:Not><c:HasList List=\"Documents\"/></c:Not></a:WebProperty>"
                + "<a:WebProperty Key=\"run\" Value=\"1\"><c:Or><c:HasList List=\"Nothing\"/><c:HasList List=\"Documents\"/></c:Or></a:WebProperty>"
                + "</Actions>", false);
            Assert.DoesNotContain("property skipped", output);
            Assert.Contains("property run = 1", output);
        }

        [Theory]
        [InlineData(" OnError=\"ignore\"", "Actions: [Updated]", false)]
        [InlineData(" OnError=\"warn\"", "Actions: [Warn]", true)]
        [InlineData("", "Actions: [Error]", true)]
        public void AFailingActionGivesTheLevelOfOnErrorAndTheNextActionsRun(string onError, string level, bool logged)
        {
            // ExistingList fails on a missing list, yet the next action still runs. With ignore,
            // the overall level comes from the later property update; warn and the default give
            // Warn and Error, and only those two log the error.
            string output = Provision("<Actions><a:ExistingList Url=\"Missing\"" + onError + "/>"
                + "<a:WebProperty Key=\"after\" Value=\"1\"/></Actions>", false);
            Assert.Contains("property after = 1", output);
            Assert.Contains("Result of action " + level, output);
            Assert.Equal(logged, output.Contains("Unhandled error in action ExistingList"));
        }
    }
}
