// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// A timer job. There is no timer service here: a job runs when the host's `job NAME` calls Execute.
    /// </summary>
    public partial class SPJobDefinition
    {
        private readonly Guid m_id = Guid.NewGuid();
        private readonly string m_name;
        private readonly SPWebApplication m_webApplication;
        private readonly SPService m_service;
        private readonly SPJobLockType m_lockType;
        private string m_title;

        protected SPJobDefinition()
        {
        }

        protected SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            m_name = name;
            m_webApplication = webApplication;
            m_lockType = lockType;
        }

        protected SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
        {
            m_name = name;
            m_service = service;
            m_lockType = lockType;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Title
        {
            get { return m_title ?? m_name; }
            set { m_title = value; }
        }

        public SPWebApplication WebApplication
        {
            get { return m_webApplication; }
        }

        public SPService Service
        {
            get { return m_service; }
        }

        public SPJobLockType LockType
        {
            get { return m_lockType; }
        }

        /// <summary>
        /// The job's work; targetInstanceId names the content database in SharePoint (Guid.Empty here).
        /// </summary>
        public virtual void Execute(Guid targetInstanceId)
        {
        }

        /// <summary>
        /// Keeps the job: adds it to the job definitions of its web application or service.
        /// </summary>
        public virtual void Update()
        {
            SPJobDefinitionCollection jobs = Owner;
            if (jobs != null && jobs[m_id] == null)
            {
                jobs.Add(this);
            }
        }

        public virtual void Delete()
        {
            SPJobDefinitionCollection jobs = Owner;
            if (jobs != null)
            {
                jobs.Remove(m_id);
            }
        }

        private SPJobDefinitionCollection Owner
        {
            get
            {
                if (m_webApplication != null)
                {
                    return m_webApplication.JobDefinitions;
                }
                return m_service == null ? null : m_service.JobDefinitions;
            }
        }
    }

    /// <summary>
    /// The timer jobs of a web application or a service.
    /// </summary>
    public sealed partial class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly List<SPJobDefinition> m_jobs = new List<SPJobDefinition>();

        internal void Add(SPJobDefinition job)
        {
            m_jobs.Add(job);
        }

        public SPJobDefinition this[Guid id]
        {
            get { return m_jobs.Find(delegate(SPJobDefinition job) { return job.Id == id; }); }
        }

        public T GetValue<T>(string name) where T : SPJobDefinition
        {
            foreach (SPJobDefinition job in m_jobs)
            {
                T found = job as T;
                if (found != null && string.Equals(job.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return found;
                }
            }
            return null;
        }

        public void Remove(Guid id)
        {
            m_jobs.RemoveAll(delegate(SPJobDefinition job) { return job.Id == id; });
        }

        public int Count
        {
            get { return m_jobs.Count; }
        }

        public IEnumerator<SPJobDefinition> GetEnumerator()
        {
            return m_jobs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A server of the farm; the farm here has one, this machine. An SMTP server is a server too.
    /// </summary>
    public sealed partial class SPServer
    {
        private static readonly SPServer s_local = new SPServer(Environment.MachineName);
        private readonly string m_address;

        internal SPServer(string address)
        {
            m_address = address;
        }

        public static SPServer Local
        {
            get { return s_local; }
        }

        public string Name
        {
            get { return m_address; }
        }

        public string Address
        {
            get { return m_address; }
        }

        /// <summary>
        /// This machine does all of the farm's work.
        /// </summary>
        public SPServerRole Role
        {
            get { return SPServerRole.SingleServer; }
        }
    }

    public enum SPServerRole
    {
        Invalid = 0,
        WebFrontEnd = 1,
        Application = 2,
        SingleServer = 3
    }

    public enum SPJobLockType
    {
        None = 0,
        ContentDatabase = 1,
        Job = 2
    }
}
