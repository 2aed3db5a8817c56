namespace BrineRia.Common.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using BrineRia.Common.Logging;
    using Xunit;

    /// <summary>
    /// Runs logging in an application domain of its own, whose configuration file the test writes,
    /// as an application with that app.config would.
    /// </summary>
    public sealed class ConfiguredDomain : MarshalByRefObject
    {
        public static string Run(string appSettings, string switches, string listeners, string logName)
        {
            string dir = Path.Combine(Path.GetTempPath(), "brineria-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "app.config");
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><appSettings>" + appSettings
                + "</appSettings><system.diagnostics><switches>" + switches
                + "</switches><trace autoflush=\"true\"><listeners><clear/>" + listeners.Replace("$DIR", dir)
                + "</listeners></trace></system.diagnostics></configuration>");
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            setup.ConfigurationFile = config;
            AppDomain domain = AppDomain.CreateDomain("log-test", null, setup);
            try
            {
                ConfiguredDomain runner = (ConfiguredDomain) domain.CreateInstanceAndUnwrap(typeof(ConfiguredDomain).Assembly.FullName, typeof(ConfiguredDomain).FullName);
                runner.WriteEntries(logName);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            StringBuilder result = new StringBuilder();
            string[] files = Directory.GetFiles(dir, "*.log");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                result.Append(Path.GetFileName(file)).Append(':').Append(File.ReadAllText(file));
            }
            Directory.Delete(dir, true);
            return result.ToString();
        }

        public void WriteEntries(string logName)
        {
            ILog log = LogFactory.GetLogger(logName);
            log.Debug("d-entry");
            log.Info("i-entry");
            log.Warn("w-entry");
            log.Error("e-entry", new InvalidOperationException("boom"));
            System.Diagnostics.Trace.Flush();
        }
    }

    public class LoggingTests
    {
        private const string FileListener = "<add name=\"{0}\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"$DIR/{0}.log\"/>";

        [Fact]
        public void DefaultFactoryWritesFormattedEntriesThroughTraceAtTheSwitchLevel()
        {
            string output = ConfiguredDomain.Run(
                "<add key=\"BrineRia.Logging.Factory\" value=\"default\"/><add key=\"BrineRia.Logging.Simple.Format\" value=\"{2}|{1}|{3}|{4}\"/>",
                "<add name=\"BrineRia.Logging.Simple\" value=\"2\"/>",
                string.Format(FileListener, "trace"), "App.Log");
            Assert.DoesNotContain("i-entry", output);
            Assert.Contains("WARN|App.Log|w-entry|", output);
            Assert.Contains("ERROR|App.Log|e-entry|System.InvalidOperationException: boom", output);
        }

        [Fact]
        public void MultiplexFactoryWritesToListenersWhoseNamePrefixesTheLog()
        {
            string output = ConfiguredDomain.Run(
                "<add key=\"BrineRia.Logging.Factory\" value=\"multiplex\"/>",
                "<add name=\"App_one\" value=\"3\"/><add name=\"App.Log.Deep\" value=\"4\"/><add name=\"Other\" value=\"4\"/>",
                string.Format(FileListener, "App_one") + string.Format(FileListener, "App.Log.Deep") + string.Format(FileListener, "Other"),
                "App.Log");
            Assert.Contains("App_one.log:", output);
            Assert.Contains("-INFO: i-entry", output);
            Assert.DoesNotContain("d-entry", output);
            Assert.StartsWith("App.Log.Deep.log:App_one.log:", output);
            Assert.EndsWith("Other.log:", output);
        }

        [Theory]
        [InlineData("nosuchfactory", "[INFO,App.Log] i-entry")]
        [InlineData("DEFAULT", "[INFO,App.Log] i-entry")]
        public void FactoryIsChosenByNameIgnoringCaseAndFallsBackToDefault(string factory, string expected)
        {
            string output = ConfiguredDomain.Run(
                "<add key=\"BrineRia.Logging.Factory\" value=\"" + factory + "\"/>",
                "<add name=\"brineria.log\" value=\"3\"/>",
                string.Format(FileListener, "trace"), "App.Log");
            Assert.Contains(expected, output);
            Assert.DoesNotContain("d-entry", output);
        }

        [Fact]
        public void SharedFormatIsUsedWhenTheFactoryHasNoneOfItsOwn()
        {
            string output = ConfiguredDomain.Run(
                "<add key=\"BrineRia.Logging.Format\" value=\"shared:{2}:{3}\"/>",
                "<add name=\"BrineRia.Logging.Simple\" value=\"1\"/>",
                string.Format(FileListener, "trace"), "App.Log");
            Assert.Equal("trace.log:shared:ERROR:e-entry" + Environment.NewLine, output);
        }

        [Fact]
        public void RollOverListenerWritesIntoTheFileOfTheDay()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brineria-roll-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (RollOverLogTraceListener listener = new RollOverLogTraceListener(Path.Combine(dir, "app.log")))
            {
                listener.WriteLine("first");
                listener.WriteLine("second", "category");
            }
            string expected = Path.Combine(dir, "app_" + DateTime.Today.ToString("yyyyMMdd") + ".log");
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(expected));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FileLogWritesOnlyEntriesAtItsLevel()
        {
            string path = Path.GetTempFileName();
            using (FileLog log = new FileLog(path, "Setup", "Warning", "{1}:{2}:{3}"))
            {
                log.Info("skipped");
                log.WarnFormat("{0} warned", "one");
            }
            Assert.Equal("Setup:WARN:one warned" + Environment.NewLine, File.ReadAllText(path));
            File.Delete(path);
        }
    }
}
