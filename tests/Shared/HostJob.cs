namespace BrineRia.Common.Tests
{
    using System;
    using System.IO;
    using SharePointHost;

    /// <summary>
    /// Runs the SharePoint host's commands (separated by spaces) on a hive that <see cref="Prepare"/> fills;
    /// returns what the host printed.
    /// </summary>
    public abstract class HostJob : MarshalByRefObject, IDomainJob
    {
        public string Run(string dir, string commands)
        {
            Directory.CreateDirectory(Path.Combine(dir, "LOGS"));
            Prepare(dir);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new HostRunner().Run(dir, "http://localhost/", commands.Replace("$DIR", dir).Split(' '));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Writes the features and files of the run into the hive folder.
        /// </summary>
        protected abstract void Prepare(string dir);
    }
}
