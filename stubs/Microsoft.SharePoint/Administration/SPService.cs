// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// A farm service with its timer jobs.
    /// </summary>
    public partial class SPService
    {
        private readonly SPFarm m_farm;
        private readonly Guid m_id = Guid.NewGuid();
        private readonly string m_name;
        private readonly SPJobDefinitionCollection m_jobDefinitions = new SPJobDefinitionCollection();
        private readonly SPRunningJobCollection m_runningJobs = new SPRunningJobCollection();

        internal SPService(SPFarm farm, string name)
        {
            m_farm = farm;
            m_name = name;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
        }

        public SPFarm Farm
        {
            get { return m_farm; }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return m_jobDefinitions; }
        }

        /// <summary>
        /// The jobs of the service that are running now (see SPJobDefinition.RunNow).
        /// </summary>
        public SPRunningJobCollection RunningJobs
        {
            get { return m_runningJobs; }
        }

        public virtual void Update()
        {
            SPFarm.DemandAdministrator();
        }
    }

    /// <summary>
    /// The services of the farm.
    /// </summary>
    public sealed partial class SPServiceCollection : IEnumerable<SPService>
    {
        private readonly List<SPService> m_services = new List<SPService>();

        internal void Add(SPService service)
        {
            m_services.Add(service);
        }

        public T GetValue<T>() where T : SPService
        {
            foreach (SPService service in m_services)
            {
                T found = service as T;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The service of the type with the name, or null.
        /// </summary>
        public T GetValue<T>(string name) where T : SPService
        {
            foreach (SPService service in m_services)
            {
                T found = service as T;
                if (found != null && string.Equals(service.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return found;
                }
            }
            return null;
        }

        public int Count
        {
            get { return m_services.Count; }
        }

        public IEnumerator<SPService> GetEnumerator()
        {
            return m_services.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The content service: the web applications and the farm-scoped features.
    /// </summary>
    public sealed partial class SPWebService : SPService
    {
        private readonly SPWebApplicationCollection m_webApplications;
        private readonly SPFeatureCollection m_features;

        internal SPWebService(SPFarm farm) : base(farm, "")
        {
            m_webApplications = new SPWebApplicationCollection(this);
            m_features = new SPFeatureCollection(this, SPFeatureScope.Farm);
        }

        /// <summary>
        /// The content service of the local farm.
        /// </summary>
        public static SPWebService ContentService
        {
            get
            {
                SPFarm farm = SPFarm.Local;
                return farm == null ? null : farm.Services.GetValue<SPWebService>("");
            }
        }

        public SPWebApplicationCollection WebApplications
        {
            get { return m_webApplications; }
        }

        /// <summary>
        /// The features activated at farm scope.
        /// </summary>
        public SPFeatureCollection Features
        {
            get { return m_features; }
        }
    }
}
