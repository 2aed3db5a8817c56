namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using Xunit;

    public class PageTests
    {
        /// <summary>
        /// Runs the host program (mono SharePointHost.exe) with a data folder of its own and the commands
        /// (for example "get", URL, "post", URL, "Name=Value", "dump"); returns what it printed.
        /// </summary>
        internal static string Host(params string[] commands)
        {
            string data = Path.Combine(Path.GetTempPath(), "brineria-host-" + Guid.NewGuid().ToString("N"));
            StringBuilder arguments = new StringBuilder("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SharePointHost.exe") + "\" --data \"" + data + "\"");
            foreach (string command in commands)
            {
                arguments.Append(" \"").Append(command.Replace("\"", "\\\"")).Append('"');
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments.ToString());
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            try
            {
                using (Process host = Process.Start(start))
                {
                    string output = host.StandardOutput.ReadToEnd();
                    host.WaitForExit();
                    return output;
                }
            }
            finally
            {
                if (Directory.Exists(data))
                {
                    Directory.Delete(data, true);
                }
            }
        }

        [Fact]
        public void VersionInfoPageShowsTheAssemblyVersions()
        {
            string output = Host("get", "http://localhost/_layouts/15/BrineRia/VersionInfoPage.aspx");
            Assert.Contains("HTTP 200", output);
            Assert.Contains("<td>BrineRia.SharePointExtensions 1.0.0.0 (file version 1.0.0.0)</td>", output);
        }
    }
}
