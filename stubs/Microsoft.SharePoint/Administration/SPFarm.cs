// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// The farm: properties, feature definitions and services. One per process, made by the host.
    /// </summary>
    public sealed partial class SPFarm
    {
        private static SPFarm s_local;

        private readonly Guid m_id = Guid.NewGuid();
        private readonly Hashtable m_properties = new Hashtable();
        private readonly SPFeatureDefinitionCollection m_featureDefinitions;
        private readonly SPServiceCollection m_services = new SPServiceCollection();
        private readonly string m_setupPath;
        private readonly SPTimerService m_timerService = new SPTimerService();

        private SPFarm(string setupPath)
        {
            m_setupPath = Path.GetFullPath(setupPath);
            m_featureDefinitions = new SPFeatureDefinitionCollection(this);
        }

        /// <summary>
        /// Creates the farm of this process, with its content service and its diagnostics service.
        /// Not SharePoint's API: the host's way of making the farm. The hive (TEMPLATE, LOGS) is at setupPath.
        /// </summary>
        public static SPFarm Create(string setupPath)
        {
            SPFarm farm = new SPFarm(setupPath);
            farm.m_services.Add(new SPWebService(farm));
            SPDiagnosticsService diagnostics = new SPDiagnosticsService(farm);
            diagnostics.LogLocation = Path.Combine(farm.m_setupPath, "LOGS");
            farm.m_services.Add(diagnostics);
            s_local = farm;
            return farm;
        }

        /// <summary>
        /// The farm of this process, or null when none has been created.
        /// </summary>
        public static SPFarm Local
        {
            get { return s_local; }
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public Hashtable Properties
        {
            get { return m_properties; }
        }

        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return m_featureDefinitions; }
        }

        public SPServiceCollection Services
        {
            get { return m_services; }
        }

        /// <summary>
        /// The version of SharePoint this stand-in stands for: SharePoint 2013 (15).
        /// </summary>
        public Version BuildVersion
        {
            get { return new Version(15, 0, 0, 0); }
        }

        /// <summary>
        /// The servers of the farm: this machine.
        /// </summary>
        public ICollection<SPServer> Servers
        {
            get { return new SPServer[] { SPServer.Local }; }
        }

        public SPTimerService TimerService
        {
            get { return m_timerService; }
        }

        /// <summary>
        /// True when the current user is a farm administrator: here the account the farm runs as
        /// (the process account) is, and the owners of its site collections are.
        /// </summary>
        public bool CurrentUserIsAdministrator()
        {
            string login = SPWeb.CurrentLoginName;
            if (string.Equals(login, Environment.UserDomainName + "\\" + Environment.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            SPWebService service = SPWebService.ContentService;
            if (service != null)
            {
                foreach (SPWebApplication webApplication in service.WebApplications)
                {
                    foreach (SPSite site in webApplication.Sites)
                    {
                        SPUser user = site.RootWeb.SiteUsers.Find(login);
                        if (user != null && user.IsSiteAdmin)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The farm's objects are kept in memory, so what was set stays; Update refuses a user who is not a farm administrator.
        /// </summary>
        public void Update()
        {
            DemandAdministrator();
        }

        internal string SetupPath
        {
            get { return m_setupPath; }
        }
    }
}
