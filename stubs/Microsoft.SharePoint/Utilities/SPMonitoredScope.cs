// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Diagnostics;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// A named, timed scope of code. SharePoint shows these on its developer dashboard; there is none here,
    /// so the scope only measures its time.
    /// </summary>
    public sealed partial class SPMonitoredScope : IDisposable
    {
        private readonly string m_name;
        private readonly Stopwatch m_watch = Stopwatch.StartNew();

        public SPMonitoredScope(string name)
        {
            m_name = name;
        }

        public string Name
        {
            get { return m_name; }
        }

        public TimeSpan Elapsed
        {
            get { return m_watch.Elapsed; }
        }

        public void Dispose()
        {
            m_watch.Stop();
        }
    }
}
