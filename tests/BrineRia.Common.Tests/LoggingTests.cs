/*
 * Logs one entry per level under configured trace settings, checks which entries reach which
 * listener files and in what form, and tests the rolling listener and the file log directly. Each
 * configured case passes ConfiguredDomain.Run appSettings entries, switch entries, listener
 * entries and a log name. Judging by the expected strings, the text it returns is each listener
 * file's name, a colon, then that file's contents.
 */
namespace BrineRia.Common.Tests
{
    using System;
    using System.IO;
    using BrineRia.Common.Logging;
    using Xunit;

    /// <summary>
    /// Writes an entry at each level into the log named by the argument.
    /// </summary>
    public sealed class WriteEntriesJob : MarshalByRefObject, IDomainJob
    {
        /// <summary>
        /// TextWriterTraceListener buffers its output, so without Trace.Flush the files could be
        /// read before the entries are written. The empty return carries nothing, because the
        /// checked text comes from the files.
        /// </summary>
        public string Run(string dir, string logName)
        {
            ILog log = LogFactory.GetLogger(logName);
            log.Debug("d-entry");
            log.Info("i-entry");
            log.Warn("w-entry");
            log.Error("e-entry", new InvalidOperationException("boom"));
            System.Diagnostics.Trace.Flush();
            return string.Empty;
        }
    }

    public class LoggingTests
    {
        /// <summary>
        /// {0} names both the listener and its file, which is why the expected output carries
        /// prefixes such as "trace.log:".
        /// </summary>
        private const string FileListener = "<add name=\"{0}\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"$DIR/{0}.log\"/>";

        [Fact]
        public void DefaultFactoryWritesFormattedEntriesThroughTraceAtTheSwitchLevel()
        {
            // Switch value 2 is TraceLevel.Warning, so debug and info entries are dropped. The
            // format "{2}|{1}|{3}|{4}" orders level, logger name, message and exception text, for
            // example "WARN|App.Log|w-entry|".
            string output = ConfiguredDomain.Run<WriteEntriesJob>(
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
            // Only App_one.log, at level 3 (Info), gets text, and it includes info but not debug.
            // App.Log.Deep.log is followed straight by the next file name and Other.log ends the
            // output, so both of those files stay empty.
            string output = ConfiguredDomain.Run<WriteEntriesJob>(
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
            // An unknown factory name and "DEFAULT" both give the default layout "[INFO,App.Log]
            // i-entry". The brineria.log switch at 3 (Info) keeps debug out.
            string output = ConfiguredDomain.Run<WriteEntriesJob>(
                "<add key=\"BrineRia.Logging.Factory\" value=\"" + factory + "\"/>",
                "<add name=\"brineria.log\" value=\"3\"/>",
                string.Format(FileListener, "trace"), "App.Log");
            Assert.Contains(expected, output);
            Assert.DoesNotContain("d-entry", output);
        }

        [Fact]
        public void SharedFormatIsUsedWhenTheFactoryHasNoneOfItsOwn()
        {
            // With no format of the factory's own, the shared "shared:{2}:{3}" applies. Switch 1
            // (Error) passes only the error entry, so the whole output is one line.
            string output = ConfiguredDomain.Run<WriteEntriesJob>(
                "<add key=\"BrineRia.Logging.Format\" value=\"shared:{2}:{3}\"/>",
                "<add name=\"BrineRia.Logging.Simple\" value=\"1\"/>",
                string.Format(FileListener, "trace"), "App.Log");
            Assert.Equal("trace.log:shared:ERROR:e-entry" + Environment.NewLine, output);
        }

        [Fact]
        public void RollOverListenerWritesIntoTheFileOfTheDay()
        {
            // A fresh directory per run means the dated file starts empty.
            string dir = Path.Combine(Path.GetTempPath(), "brineria-roll-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (RollOverLogTraceListener listener = new RollOverLogTraceListener(Path.Combine(dir, "app.log")))
            {
                listener.WriteLine("first");
                listener.WriteLine("second", "category");
            }
            // The day's file is the base name with "_yyyyMMdd" inserted before the extension. The
            // category argument adds nothing to the line, so the file holds just the two messages.
            string expected = Path.Combine(dir, "app_" + DateTime.Today.ToString("yyyyMMdd") + ".log");
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(expected));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FileLogWritesOnlyEntriesAtItsLevel()
        {
            string path = Path.GetTempFileName();
            // The level is given by name, so Info ranks below Warning and is skipped. {1}, {2} and
            // {3} place the log name, level and message, giving "Setup:WARN:one warned".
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
