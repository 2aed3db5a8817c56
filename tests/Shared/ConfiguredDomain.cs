namespace BrineRia.Common.Tests
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// A piece of work run inside a <see cref="ConfiguredDomain"/>.
    /// </summary>
    public interface IDomainJob
    {
        string Run(string dir, string argument);
    }

    /// <summary>
    /// Runs a job in an application domain of its own, whose configuration file the test writes,
    /// as an application with that app.config would; returns what the job returns, then each
    /// *.log file of the job's folder as "name:content", in name order. <c>sections</c> (configSections first, then
    /// the sections) goes at the head of the configuration.
    /// </summary>
    public static class ConfiguredDomain
    {
        public static string Run<TJob>(string appSettings, string switches, string listeners, string argument, string sections = "") where TJob : MarshalByRefObject, IDomainJob
        {
            string dir = Path.Combine(Path.GetTempPath(), "brineria-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "app.config");
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration>" + sections.Replace("$DIR", dir) + "<appSettings>" + appSettings.Replace("$DIR", dir)
                + "</appSettings><system.diagnostics><switches>" + switches
                + "</switches><trace autoflush=\"true\"><listeners><clear/>" + listeners.Replace("$DIR", dir)
                + "</listeners></trace></system.diagnostics></configuration>");
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            setup.ConfigurationFile = config;
            AppDomain domain = AppDomain.CreateDomain("test", null, setup);
            StringBuilder result = new StringBuilder();
            try
            {
                IDomainJob job = (IDomainJob) domain.CreateInstanceAndUnwrap(typeof(TJob).Assembly.FullName, typeof(TJob).FullName);
                result.Append(job.Run(dir, argument));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            string[] files = Directory.GetFiles(dir, "*.log", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                result.Append(Path.GetFileName(file)).Append(':').Append(File.ReadAllText(file));
            }
            Directory.Delete(dir, true);
            return result.ToString();
        }
    }
}
