// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// A farm solution (.wsp). The host installs features straight from their folders, so the farm has no solutions
    /// unless one is added.
    /// </summary>
    public sealed partial class SPSolution
    {
        private readonly Guid m_id;
        private readonly string m_name;
        private readonly Collection<SPWebApplication> m_deployedWebApplications = new Collection<SPWebApplication>();

        internal SPSolution(Guid id, string name)
        {
            m_id = id;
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

        public Collection<SPWebApplication> DeployedWebApplications
        {
            get { return m_deployedWebApplications; }
        }
    }

    /// <summary>
    /// The solutions of the farm.
    /// </summary>
    public sealed partial class SPSolutionCollection : IEnumerable<SPSolution>
    {
        private readonly List<SPSolution> m_solutions = new List<SPSolution>();

        /// <summary>
        /// The solution with the id, or null.
        /// </summary>
        public SPSolution this[Guid id]
        {
            get { return m_solutions.Find(s => s.Id == id); }
        }

        public int Count
        {
            get { return m_solutions.Count; }
        }

        public IEnumerator<SPSolution> GetEnumerator()
        {
            return m_solutions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed partial class SPFarm
    {
        private readonly SPSolutionCollection m_solutions = new SPSolutionCollection();

        public SPSolutionCollection Solutions
        {
            get { return m_solutions; }
        }
    }
}
