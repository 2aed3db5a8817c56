// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// The diagnostics service: where the ULS log goes, and writing a ULS line.
    /// ULS here is a plain text file per day in LogLocation, tab-separated as SharePoint's.
    /// </summary>
    public sealed partial class SPDiagnosticsService : SPService
    {
        private static readonly object s_fileLock = new object();
        private string m_logLocation;

        internal SPDiagnosticsService(SPFarm farm) : base(farm, "SPDiagnosticsService")
        {
        }

        /// <summary>
        /// The diagnostics service of the local farm, or null when there is no farm.
        /// </summary>
        public static SPDiagnosticsService Local
        {
            get
            {
                SPFarm farm = SPFarm.Local;
                return farm == null ? null : farm.Services.GetValue<SPDiagnosticsService>();
            }
        }

        /// <summary>
        /// The folder of the ULS log files.
        /// </summary>
        public string LogLocation
        {
            get { return m_logLocation; }
            set { m_logLocation = value; }
        }

        /// <summary>
        /// Appends one line to today's ULS log file in LogLocation.
        /// </summary>
        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            string message = data != null && data.Length > 0 ? string.Format(CultureInfo.InvariantCulture, output, data) : output;
            string area = category != null && category.Area != null ? category.Area.Name : "";
            string categoryName = category != null ? category.Name : "";
            string line = string.Join("\t", new string[]
            {
                DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.ff", CultureInfo.InvariantCulture),
                Process.GetCurrentProcess().ProcessName,
                "0x" + Thread.CurrentThread.ManagedThreadId.ToString("X4"),
                area,
                categoryName,
                id.ToString("x4"),
                severity.ToString(),
                (message ?? "").Replace("\r", " ").Replace("\n", " "),
                ""
            });
            lock (s_fileLock)
            {
                Directory.CreateDirectory(m_logLocation);
                string file = Path.Combine(m_logLocation, Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// A ULS area: the product column of a ULS line.
    /// </summary>
    public sealed partial class SPDiagnosticsArea
    {
        private readonly string m_name;
        private readonly SPDiagnosticsCategoryCollection m_categories = new SPDiagnosticsCategoryCollection();

        public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories)
        {
            m_name = name;
            foreach (SPDiagnosticsCategory category in categories)
            {
                category.Area = this;
                m_categories.Add(category);
            }
        }

        public string Name
        {
            get { return m_name; }
        }

        public SPDiagnosticsCategoryCollection Categories
        {
            get { return m_categories; }
        }
    }

    /// <summary>
    /// The categories of an area, by position or by name.
    /// </summary>
    public sealed partial class SPDiagnosticsCategoryCollection : KeyedCollection<string, SPDiagnosticsCategory>
    {
        protected override string GetKeyForItem(SPDiagnosticsCategory item)
        {
            return item.Name;
        }
    }

    /// <summary>
    /// A ULS category.
    /// </summary>
    public sealed partial class SPDiagnosticsCategory
    {
        private readonly string m_name;
        private TraceSeverity m_traceSeverity;
        private EventSeverity m_eventSeverity;

        public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault)
        {
            m_name = name;
            m_traceSeverity = traceDefault;
            m_eventSeverity = eventDefault;
        }

        public string Name
        {
            get { return m_name; }
        }

        public SPDiagnosticsArea Area { get; internal set; }

        public TraceSeverity TraceSeverity
        {
            get { return m_traceSeverity; }
            set { m_traceSeverity = value; }
        }

        public EventSeverity EventSeverity
        {
            get { return m_eventSeverity; }
            set { m_eventSeverity = value; }
        }
    }

    public enum TraceSeverity
    {
        None = 0,
        Unexpected = 10,
        Monitorable = 15,
        High = 20,
        Medium = 50,
        Verbose = 100,
        VerboseEx = 200
    }

    public enum EventSeverity
    {
        None = 0,
        ErrorCritical = 1,
        Error = 10,
        Warning = 50,
        Information = 80,
        Verbose = 100
    }
}
