// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace SharePointHost
{
    /// <summary>
    /// Lives in the web application's AppDomain: makes the farm, web application and site collection,
    /// installs the features of the hive and runs the commands in order.
    /// </summary>
    public sealed class HostRunner : MarshalByRefObject
    {
        private static readonly string[] Commands = { "activate", "upgrade", "deactivate", "job", "dump", "get", "post", "serve", "uninstall", "install" };

        private SPFarm m_farm;
        private SPWebApplication m_webApplication;
        private SPSite m_site;
        private HostWebServer m_webServer;

        /// <summary>
        /// The web application's AppDomain, where this object lives.
        /// </summary>
        public AppDomain Domain
        {
            get { return AppDomain.CurrentDomain; }
        }

        /// <summary>
        /// Runs the commands; returns 0 when all of them worked, 1 otherwise.
        /// </summary>
        public int Run(string dataFolder, string siteUrl, string[] args)
        {
            List<string[]> commands;
            try
            {
                commands = Split(args);
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine(ex.Message);
                return 2;
            }
            m_farm = SPFarm.Create(dataFolder);
            Uri uri = new Uri(siteUrl);
            m_webApplication = SPWebService.ContentService.WebApplications.Add("SharePoint - " + uri.Port, uri);
            string owner = Environment.UserDomainName + "\\" + Environment.UserName;
            m_site = m_webApplication.Sites.Add(uri.AbsolutePath, "Team Site", "", 1033, "STS#0", owner, Environment.UserName, "");
            Console.WriteLine("site collection " + m_site.Url + " (hive " + dataFolder + ")");

            int result = 0;
            string features = SPUtility.GetGenericSetupPath(@"TEMPLATE\FEATURES");
            if (Directory.Exists(features) && !InstallFeatures(features, false))
            {
                result = 1;
            }

            foreach (string[] command in commands)
            {
                try
                {
                    RunCommand(command);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error in '" + string.Join(" ", command) + "': " + ex);
                    result = 1;
                }
            }
            return result;
        }

        private void RunCommand(string[] command)
        {
            switch (command[0])
            {
                case "activate":
                {
                    SPFeatureDefinition definition = Definition(command, 1);
                    foreach (KeyValuePair<string, string> pair in Pairs(command, 2))
                    {
                        definition.Properties.Add(new SPFeatureProperty(pair.Key, pair.Value));
                    }
                    FeaturesFor(definition).Add(definition.Id);
                    Console.WriteLine("activated " + definition.DisplayName + " (" + definition.Scope + ")");
                    break;
                }
                case "deactivate":
                {
                    SPFeatureDefinition definition = Definition(command, 1);
                    FeaturesFor(definition).Remove(definition.Id);
                    Console.WriteLine("deactivated " + definition.DisplayName);
                    break;
                }
                case "upgrade":
                {
                    SPFeatureDefinition definition = Definition(command, 1);
                    if (command.Length < 3)
                    {
                        throw new ArgumentException("usage: upgrade NAME ACTION [Key=Value...]");
                    }
                    SPFeature feature = FeaturesFor(definition)[definition.Id];
                    if (feature == null)
                    {
                        throw new InvalidOperationException("Feature " + definition.DisplayName + " is not activated.");
                    }
                    // Here the caller names one upgrade action and passes its parameters directly.
                    // In SharePoint, SPFeature.Upgrade takes only a force flag and runs the
                    // feature.xml upgrade actions whose version ranges cover the activated
                    // version.
                    feature.Upgrade(command[2], Pairs(command, 3));
                    Console.WriteLine("upgraded " + definition.DisplayName + " with action " + command[2]);
                    break;
                }
                case "job":
                {
                    if (command.Length < 2)
                    {
                        throw new ArgumentException("usage: job NAME");
                    }
                    SPJobDefinition job = FindJob(command[1]);
                    // The job runs at once, in this AppDomain, with Guid.Empty as its argument. In
                    // SharePoint, the timer service runs a job definition on its own schedule and
                    // not on demand.
                    job.Execute(Guid.Empty);
                    Console.WriteLine("ran job " + job.Name);
                    break;
                }
                case "install":
                {
                    // As a solution upgrade does: the features of DIR/TEMPLATE/FEATURES are copied over the hive's and
                    // installed again; activated features keep their version until they are upgraded.
                    if (command.Length < 2)
                    {
                        throw new ArgumentException("usage: install DIR");
                    }
                    string features = Path.Combine(Path.GetFullPath(command[1]), "TEMPLATE", "FEATURES");
                    Program.CopyDirectory(features, SPUtility.GetGenericSetupPath(@"TEMPLATE\FEATURES"));
                    InstallFeatures(features, true);
                    break;
                }
                case "uninstall":
                {
                    SPFeatureDefinition definition = Definition(command, 1);
                    m_farm.FeatureDefinitions.Remove(definition.Id);
                    Console.WriteLine("uninstalled " + definition.DisplayName);
                    break;
                }
                case "dump":
                {
                    SiteDumper.Dump(Console.Out, m_farm, m_webApplication, m_site);
                    break;
                }
                case "get":
                case "post":
                case "serve":
                {
                    if (command.Length < 2)
                    {
                        throw new ArgumentException("usage: get URL | post URL [Name=Value...] | serve PORT");
                    }
                    if (m_webServer == null)
                    {
                        m_webServer = new HostWebServer(new Uri(m_site.Url));
                    }
                    if (command[0] == "serve")
                    {
                        m_webServer.Serve(int.Parse(command[1]));
                    }
                    string url = ListIds(command[1]);
                    HostWebServer.Print(Console.Out, command[0] == "get" ? m_webServer.Request("GET", url, null, null) : m_webServer.Post(url, Pairs(command, 2)));
                    break;
                }
            }
        }

        /// <summary>
        /// Installs the features of the folders under TEMPLATE\FEATURES that the given folder holds (the hive's, or
        /// one copied over it); forced, a feature installed before is installed again from its new feature.xml.
        /// </summary>
        private bool InstallFeatures(string features, bool force)
        {
            bool ok = true;
            string[] folders = Directory.GetDirectories(features);
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                if (!File.Exists(Path.Combine(folder, "feature.xml")))
                {
                    continue;
                }
                try
                {
                    SPFeatureDefinition definition = m_farm.FeatureDefinitions.Add(name + @"\feature.xml", Guid.Empty, force);
                    Console.WriteLine("installed feature " + name + " (" + definition.Scope + ", " + definition.Id + ", version " + definition.Version + ")");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error installing feature " + name + ": " + ex);
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// The URL with each {ListId:TITLE} replaced by the id of the list of that title in the web of the URL.
        /// </summary>
        private string ListIds(string url)
        {
            return System.Text.RegularExpressions.Regex.Replace(url, @"\{ListId:([^}]*)\}", delegate(System.Text.RegularExpressions.Match m)
            {
                SPWeb web = new SPSite(new Uri(new Uri(m_site.Url), url).GetLeftPart(UriPartial.Path)).OpenWeb();
                return web.Lists[m.Groups[1].Value].ID.ToString("B");
            });
        }

        /// <summary>
        /// The installed feature named by its folder name or title.
        /// </summary>
        private SPFeatureDefinition Definition(string[] command, int index)
        {
            if (command.Length <= index)
            {
                throw new ArgumentException("usage: " + command[0] + " NAME ...");
            }
            string name = command[index];
            SPFeatureDefinition definition = m_farm.FeatureDefinitions[name];
            if (definition == null)
            {
                foreach (SPFeatureDefinition candidate in m_farm.FeatureDefinitions)
                {
                    if (string.Equals(candidate.GetTitle(null), name, StringComparison.OrdinalIgnoreCase))
                    {
                        definition = candidate;
                    }
                }
            }
            if (definition == null)
            {
                throw new ArgumentException("No feature named " + name + " is installed.");
            }
            return definition;
        }

        private SPFeatureCollection FeaturesFor(SPFeatureDefinition definition)
        {
            switch (definition.Scope)
            {
                case SPFeatureScope.Farm:
                    return SPWebService.ContentService.Features;
                case SPFeatureScope.WebApplication:
                    return m_webApplication.Features;
                case SPFeatureScope.Site:
                    return m_site.Features;
                default:
                    return m_site.RootWeb.Features;
            }
        }

        private SPJobDefinition FindJob(string name)
        {
            List<SPJobDefinition> jobs = new List<SPJobDefinition>(m_webApplication.JobDefinitions);
            foreach (SPService service in m_farm.Services)
            {
                jobs.AddRange(service.JobDefinitions);
            }
            foreach (SPJobDefinition job in jobs)
            {
                if (string.Equals(job.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(job.Title, name, StringComparison.OrdinalIgnoreCase))
                {
                    return job;
                }
            }
            throw new ArgumentException("No timer job named " + name + ".");
        }

        private static Dictionary<string, string> Pairs(string[] command, int start)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            for (int i = start; i < command.Length; i++)
            {
                int equals = command[i].IndexOf('=');
                if (equals <= 0)
                {
                    throw new ArgumentException("Expected Key=Value, found '" + command[i] + "'.");
                }
                pairs[command[i].Substring(0, equals)] = command[i].Substring(equals + 1);
            }
            return pairs;
        }

        /// <summary>
        /// Splits the arguments into commands, each starting with a command word.
        /// </summary>
        private static List<string[]> Split(string[] args)
        {
            List<string[]> commands = new List<string[]>();
            List<string> current = null;
            foreach (string arg in args)
            {
                if (Array.IndexOf(Commands, arg) >= 0)
                {
                    if (current != null)
                    {
                        commands.Add(current.ToArray());
                    }
                    current = new List<string>();
                }
                else if (current == null)
                {
                    throw new ArgumentException("Unknown command '" + arg + "'. Commands: " + string.Join(", ", Commands) + ".");
                }
                current.Add(arg);
            }
            if (current != null)
            {
                commands.Add(current.ToArray());
            }
            return commands;
        }

        /// <summary>
        /// The object lives as long as the AppDomain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
