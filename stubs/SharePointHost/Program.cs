// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web.Hosting;

namespace SharePointHost
{
    /// <summary>
    /// Deploys the parts (TEMPLATE folders into the hive, assemblies into the web application's bin),
    /// then runs the commands inside the web application's AppDomain, where the farm lives.
    /// Usage: SharePointHost.exe [--data DIR] [--hive DIR]... [activate NAME [Key=Value...]] [upgrade NAME ACTION [Key=Value...]]
    ///        [deactivate NAME] [job NAME] [dump] [get URL] [post URL [Name=Value...]] [serve PORT] [uninstall NAME] [install DIR]
    /// </summary>
    public static class Program
    {
        private static readonly string[] Parts = { "stubs/Microsoft.SharePoint", "BrineRia.Logging.SPDiagnostics", "BrineRia.Common", "BrineRia.SharePointExtensions", "BrineRia.SharePointExtensions.Wiki" };

        public static int Main(string[] args)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string repoRoot = FindRepoRoot(exeDir);
            string siteUrl = ConfigurationManager.AppSettings["SharePointHost.SiteUrl"] ?? "http://localhost/";
            string dataFolder = ConfigurationManager.AppSettings["SharePointHost.DataFolder"] ?? Path.Combine(repoRoot ?? exeDir, ".hostdata");
            dataFolder = Path.GetFullPath(dataFolder);

            List<string> hives = new List<string>();
            List<string> commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--hive" && i + 1 < args.Length)
                {
                    hives.Add(Path.GetFullPath(args[++i]));
                }
                else if (args[i] == "--data" && i + 1 < args.Length)
                {
                    dataFolder = Path.GetFullPath(args[++i]);
                }
                else
                {
                    commands.Add(args[i]);
                }
            }

            List<string> sources = new List<string>();
            if (repoRoot != null)
            {
                foreach (string part in Parts)
                {
                    sources.Add(Path.Combine(repoRoot, part));
                }
            }
            sources.AddRange(hives);

            string webRoot = Deploy(exeDir, dataFolder, sources);
            HostRunner runner = (HostRunner)ApplicationHost.CreateApplicationHost(typeof(HostRunner), "/", webRoot);
            AppDomain webDomain = runner.Domain;
            int result = runner.Run(dataFolder, siteUrl, commands.ToArray());
            // Unloading the web application's AppDomain lets the code in it shut down (e.g. flush its logs).
            AppDomain.Unload(webDomain);
            return result;
        }

        /// <summary>
        /// Fresh TEMPLATE (from each source's TEMPLATE) and LOGS under the data folder; a fresh wwwroot with the host's
        /// files and each source's bin/*.dll in its bin, the hive's LAYOUTS and CONTROLTEMPLATES, and the host's
        /// configuration as its web.config.
        /// </summary>
        private static string Deploy(string exeDir, string dataFolder, List<string> sources)
        {
            string template = Path.Combine(dataFolder, "TEMPLATE");
            string webRoot = Path.Combine(dataFolder, "wwwroot");
            string bin = Path.Combine(webRoot, "bin");
            // TEMPLATE and bin are emptied on every run, so the hive holds only what the current
            // sources provide. A SharePoint farm keeps its hive between deployments.
            DeleteDirectory(template);
            DeleteDirectory(bin);
            Directory.CreateDirectory(template);
            Directory.CreateDirectory(Path.Combine(dataFolder, "LOGS"));
            Directory.CreateDirectory(bin);

            foreach (string file in Directory.GetFiles(exeDir))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
            }
            foreach (string source in sources)
            {
                string sourceTemplate = Path.Combine(source, "TEMPLATE");
                if (Directory.Exists(sourceTemplate))
                {
                    CopyDirectory(sourceTemplate, template);
                }
                // SharePoint serves the hive's ISAPI folder (its web services) at /_vti_bin/ of every web.
                if (Directory.Exists(Path.Combine(source, "ISAPI")))
                {
                    CopyDirectory(Path.Combine(source, "ISAPI"), Path.Combine(webRoot, "_vti_bin"));
                }
                string sourceBin = Path.Combine(source, "bin");
                if (Directory.Exists(sourceBin))
                {
                    foreach (string file in Directory.GetFiles(sourceBin, "*.dll"))
                    {
                        File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
                    }
                }
            }
            // SharePoint serves the hive's LAYOUTS at /_layouts/15/ and CONTROLTEMPLATES at /_controltemplates/15/ of every web.
            string layouts = Path.Combine(webRoot, "_layouts", "15");
            string controlTemplates = Path.Combine(webRoot, "_controltemplates", "15");
            DeleteDirectory(layouts);
            DeleteDirectory(controlTemplates);
            foreach (string[] map in new[] { new[] { "LAYOUTS", layouts }, new[] { "CONTROLTEMPLATES", controlTemplates } })
            {
                if (Directory.Exists(Path.Combine(template, map[0])))
                {
                    CopyDirectory(Path.Combine(template, map[0]), map[1]);
                }
            }
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(webRoot, "web.config"), true);
            return webRoot;
        }

        public static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(from))
            {
                CopyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
            }
        }

        private static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// The nearest folder above the program that holds BrineRia.sln, or null.
        /// </summary>
        public static string FindRepoRoot(string start)
        {
            DirectoryInfo directory = new DirectoryInfo(start);
            while (directory != null)
            {
                if (File.Exists(Path.Combine(directory.FullName, "BrineRia.sln")))
                {
                    return directory.FullName;
                }
                directory = directory.Parent;
            }
            return null;
        }
    }
}
