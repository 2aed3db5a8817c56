/*
 * Starts a private PostgreSQL server in a temporary folder, runs a provisioning definition whose
 * Database action executes a SQL script against it, then checks the table and the log. The server
 * listens only on a Unix socket in that folder, so the connection string's Host is the folder
 * path. PostgreSQL programs run as the postgres user through AsPostgres, which wraps Run, and Run
 * fails the test on any nonzero exit code. The finally block stops the server and deletes the
 * folder whether the test passed or not.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using BrineRia.Common.Tests;
    using Xunit;

    public class DatabaseSetupTests
    {
        [Fact]
        public void DatabaseActionRunsItsScriptOnPostgreSqlAndLogsAFailingOne()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brineria-pg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Takes the last PostgreSQL install folder in ordinal name order; Last throws if
            // /usr/lib/postgresql has no subfolder.
            string bin = Directory.GetDirectories("/usr/lib/postgresql").OrderBy(d => d).Last() + "/bin/";
            try
            {
                // initdb runs as postgres, so that user must be able to write into the folder that
                // will hold the data directory.
                Run("chown", "postgres " + dir);
                AsPostgres(bin + "initdb", "-A trust -U postgres -D " + dir + "/data");
                // -w waits until the server accepts connections; -k puts the socket in the temp
                // folder, and an empty listen_addresses turns TCP off.
                AsPostgres(bin + "pg_ctl", "-w -D " + dir + "/data -l " + dir + "/pg.txt -o \"-k " + dir + " -c listen_addresses=''\" start");
                // $(customer) is filled from the action's customer attribute, and GO splits the
                // script into two batches.
                File.WriteAllText(Path.Combine(dir, "setup.sql"), "CREATE TABLE customers (id int PRIMARY KEY, name varchar(100));\n"
                    + "INSERT INTO customers VALUES (1, '$(customer)');\nGO\nINSERT INTO customers VALUES (2, 'second batch');\n");
                File.WriteAllText(Path.Combine(dir, "setup.xml"), ProvisioningTests.Head
                    + "<Parameters><p:String name=\"Connection\" Value=\"Host=" + dir + ";Username=postgres;Database=postgres\"/></Parameters><Actions>"
                    + "<a:Database Connection=\"$SetupParameter:Connection\" Path=\"" + dir + "/setup.sql\" customer=\"Brine &amp; Co\"/>"
                    + "<a:WebProperty Key=\"after\" Value=\"1\"/></Actions></Setup>");
                // The second run fails on CREATE TABLE: the action logs the error, and the setup goes on to the next action.
                string output = ConfiguredDomain.Run<ProvisioningJob>(
                    "<add key=\"BrineRia.Data.Provider\" value=\"Npgsql\"/><add key=\"BrineRia.Logging.Factory\" value=\"default\"/><add key=\"BrineRia.Logging.Simple.Format\" value=\"{3} {4}\"/>",
                    "<add name=\"BrineRia.Logging.Simple\" value=\"3\"/>",
                    "<add name=\"trace\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"$DIR/trace.log\"/>",
                    "activate BrineRia.Provisioning DefinitionPath=" + dir + "/setup.xml upgrade BrineRia.Provisioning setup",
                    "<system.data><DbProviderFactories><add name=\"Npgsql\" invariant=\"Npgsql\" description=\"PostgreSQL\" type=\"Npgsql.NpgsqlFactory, Npgsql\"/></DbProviderFactories></system.data>");
                Assert.Contains("relation \"customers\" already exists", output);
                Assert.Contains("Result of action WebProperty: [NoChange]", output);
                // psql -At prints unaligned rows with no header, one id|name per line; row 1 shows
                // the XML &amp; decoded to &, and exactly two rows show the second run added none.
                Assert.Equal("1|Brine & Co\n2|second batch\n", AsPostgres(bin + "psql", "-h " + dir + " -At -c \"SELECT * FROM customers ORDER BY id\""));
            }
            finally
            {
                // postmaster.pid is present only while the server runs, so a failure before start
                // skips the stop; immediate mode does not wait for sessions to end.
                if (File.Exists(dir + "/data/postmaster.pid"))
                {
                    AsPostgres(bin + "pg_ctl", "-w -D " + dir + "/data -m immediate stop");
                }
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Runs a PostgreSQL program as the user postgres (the server refuses root); returns what it printed.
        /// </summary>
        private static string AsPostgres(string program, string arguments)
        {
            return Run("runuser", "-u postgres -- " + program + " " + arguments);
        }

        private static string Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The message carries the command line and standard error, so a failing tool shows
                // why.
                Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + error);
                return output;
            }
        }
    }
}
