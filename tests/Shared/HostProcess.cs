namespace BrineRia.Common.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Runs the host program as a user runs it (mono SharePointHost.exe, next to the tests) with its data in the folder
    /// and the arguments; deletes the folder afterwards and returns what the host printed.
    /// </summary>
    internal static class HostProcess
    {
        internal static string Run(string data, params string[] arguments)
        {
            try
            {
                using (Process host = Start(data, arguments))
                {
                    string output = host.StandardOutput.ReadToEnd();
                    host.WaitForExit();
                    return output;
                }
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        /// <summary>
        /// Starts the host program with its data in the folder and the arguments, its output redirected.
        /// </summary>
        internal static Process Start(string data, params string[] arguments)
        {
            StringBuilder line = new StringBuilder("\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SharePointHost.exe") + "\" --data \"" + data + "\"");
            foreach (string argument in arguments)
            {
                line.Append(" \"").Append(argument.Replace("\"", "\\\"")).Append('"');
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", line.ToString());
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            return Process.Start(start);
        }
    }
}
