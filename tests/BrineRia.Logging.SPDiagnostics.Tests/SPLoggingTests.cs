/*
 * Tests that each log factory chosen in the app settings ("splist", "splog", "sptrace" or
 * "spupgrade") receives the entries a feature receiver writes. LogDemoJob puts a LogDemo feature
 * into the hive, with LoggingReceiver as its receiver. Each test runs the host's commands through
 * ConfiguredDomain, so the receiver's LogFactory calls reach the configured log. The test then
 * searches the host's output for the entries.
 */
namespace BrineRia.Logging.SPDiagnostics.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using BrineRia.Common.Logging;
    using BrineRia.Common.Tests;
    using Microsoft.SharePoint;
    using Xunit;

    /// <summary>
    /// A feature receiver that logs through the configured log factory, as the project's receivers do.
    /// </summary>
    public sealed class LoggingReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Activation writes one INFO entry and one WARN entry that carries an exception, so the
        /// tests can check which levels a log keeps and how it writes an exception.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ILog log = LogFactory.GetLogger("Demo.Feature");
            log.Info("activated " + properties.Definition.DisplayName);
            log.Warn("warned", new InvalidOperationException("boom"));
        }

        /// <summary>
        /// Runs only when the feature is upgraded. The entry carries the upgrade action name, e.g.
        /// "upgrading with fix" for the command "upgrade LogDemo fix".
        /// </summary>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            LogFactory.GetLogger("Demo.Upgrade").Warn("upgrading with " + upgradeActionName);
        }
    }

    /// <summary>
    /// Runs the host's commands on a hive with the LogDemo feature, whose receiver is <see cref="LoggingReceiver"/>.
    /// </summary>
    public sealed class LogDemoJob : HostJob
    {
        protected override void Prepare(string dir)
        {
            // The folder name LogDemo under TEMPLATE/FEATURES is the name the commands use to
            // activate and upgrade the feature.
            string feature = Path.Combine(dir, "TEMPLATE", "FEATURES", "LogDemo");
            Directory.CreateDirectory(feature);
            // The feature gets a new Id on every run. ReceiverAssembly and ReceiverClass are read
            // from the LoggingReceiver type, so they follow that class wherever it is built.
            File.WriteAllText(Path.Combine(feature, "feature.xml"), "<Feature xmlns=\"http://schemas.microsoft.com/sharepoint/\" Id=\"" + Guid.NewGuid()
                + "\" Title=\"LogDemo\" Scope=\"Web\" Version=\"1.0.0.0\" ReceiverAssembly=\"" + typeof(LoggingReceiver).Assembly.FullName
                + "\" ReceiverClass=\"" + typeof(LoggingReceiver).FullName + "\"/>");
        }
    }

    public class SPLoggingTests
    {
        /// <summary>
        /// {0} takes the factory name. The doubled braces come through string.Format as
        /// {2}|{1}|{3}, which the asserts show as level|logger|message, e.g.
        /// "INFO|Demo.Feature|activated LogDemo".
        /// </summary>
        private const string Factory = "<add key=\"BrineRia.Logging.Factory\" value=\"{0}\"/><add key=\"BrineRia.Logging.Format\" value=\"{{2}}|{{1}}|{{3}}\"/>";

        [Fact]
        public void ListLogAddsEntriesAsItemsOfTheListItCreates()
        {
            string output = ConfiguredDomain.Run<LogDemoJob>(string.Format(Factory, "splist")
                + "<add key=\"BrineRia.Logging.SPList.SiteUrl\" value=\"http://localhost/\"/><add key=\"BrineRia.Logging.SPList.AlwaysLog\" value=\"true\"/>"
                + "<add key=\"BrineRia.Logging.SPList.CreateList\" value=\"true\"/>",
                "<add name=\"BrineRia.Logging.SPList\" value=\"3\"/>", string.Empty, "activate LogDemo dump");
            // The search starts at "bbLogs", so matches come only from the list's part of the
            // output. If that text is missing, IndexOf returns -1, Substring throws and the test
            // fails.
            string list = output.Substring(output.IndexOf("bbLogs"));
            Assert.Contains("INFO|Demo.Feature|activated LogDemo", list);
            Assert.Contains("WARN|Demo.Feature|warned", list);
        }

        [Fact]
        public void FileLogWritesEntriesIntoTheFileUnderTheDiagnosticsFolder()
        {
            string output = ConfiguredDomain.Run<LogDemoJob>(string.Format(Factory, "splog")
                + "<add key=\"BrineRia.Logging.SPLog.Level\" value=\"2\"/>",
                string.Empty, string.Empty, "activate LogDemo");
            // At level 2 the WARN entry appears right after the file name and ends with a line
            // break, and the next assert shows the INFO entry is dropped.
            Assert.Contains("brineria.log:WARN|Demo.Feature|warned" + Environment.NewLine, output);
            Assert.DoesNotContain("INFO|", output);
        }

        [Fact]
        public void TraceLogWritesEntriesIntoTheUlsLog()
        {
            string output = ConfiguredDomain.Run<LogDemoJob>(string.Format(Factory, "sptrace") + "<add key=\"BrineRia.Logging.SPTrace.Level\" value=\"3\"/>",
                string.Empty, string.Empty, "activate LogDemo");
            // Only the text after the first "<machine name>-" is searched, so the logger name must
            // appear in that part.
            Assert.Contains("Demo.Feature", output.Substring(output.IndexOf(Environment.MachineName + "-")));
            Assert.Contains("activated LogDemo", output);
            // The exception given to Warn is written after the message as its type and message.
            Assert.Contains("warned System.InvalidOperationException: boom", output);
        }

        [Fact]
        public void UpgradeLogWritesOnlyWhileAnUpgradeRuns()
        {
            string output = ConfiguredDomain.Run<LogDemoJob>(string.Format(Factory, "spupgrade"),
                "<add name=\"BrineRia.Logging.SPUpgrade\" value=\"2\"/>", string.Empty, "activate LogDemo upgrade LogDemo fix");
            // The search starts at "Upgrade-". The activation warning from the same run must not
            // appear there; only the entry written during the upgrade may.
            string log = output.Substring(output.IndexOf("Upgrade-"));
            Assert.Contains("upgrading with fix", log);
            Assert.DoesNotContain("warned", log);
        }
    }
}
