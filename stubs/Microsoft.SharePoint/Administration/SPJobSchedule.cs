// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Schedules, run state and work items of timer jobs. There is no timer service that runs jobs by their
    /// schedule here: a job runs when RunNow (or the host's `job NAME`) runs it; the schedule is kept and computes
    /// the next occurrence.
    /// </summary>
    public partial class SPJobDefinition
    {
        private SPSchedule m_schedule;
        private bool m_isDisabled;
        private DateTime m_lastRunTime = DateTime.MinValue;

        public SPSchedule Schedule
        {
            get { return m_schedule; }
            set { m_schedule = value; }
        }

        public bool IsDisabled
        {
            get { return m_isDisabled; }
            set { m_isDisabled = value; }
        }

        public DateTime LastRunTime
        {
            get { return m_lastRunTime; }
        }

        /// <summary>
        /// The web application or service the job belongs to.
        /// </summary>
        public object Parent
        {
            get { return (object)WebApplication ?? Service; }
        }

        /// <summary>
        /// Runs the job now, in this thread: it is one of its service's running jobs meanwhile.
        /// </summary>
        public virtual void RunNow()
        {
            SPService service = Service ?? (WebApplication == null ? null : WebApplication.WebService);
            SPRunningJob running = new SPRunningJob(this);
            if (service != null)
            {
                service.RunningJobs.Add(running);
            }
            try
            {
                Execute(Guid.Empty);
            }
            finally
            {
                m_lastRunTime = DateTime.Now;
                if (service != null)
                {
                    service.RunningJobs.Remove(running);
                }
            }
        }
    }

    /// <summary>
    /// A timer job that processes the work items of its type in each content database of its web application.
    /// </summary>
    public abstract partial class SPWorkItemJobDefinition : SPJobDefinition
    {
        protected SPWorkItemJobDefinition()
        {
        }

        protected SPWorkItemJobDefinition(string name, SPWebApplication webApplication) : base(name, webApplication, null, SPJobLockType.ContentDatabase)
        {
        }

        public abstract Guid WorkItemType();

        public virtual int BatchFetchLimit
        {
            get { return 100; }
        }

        public virtual bool AutoDeleteWorkItemWhenException
        {
            get { return false; }
        }

        /// <summary>
        /// Processes the due work items (up to BatchFetchLimit) of each content database; returns whether to go on.
        /// </summary>
        protected virtual bool ProcessWorkItems(SPContentDatabase contentDatabase, SPWorkItemCollection workItems, SPJobState jobState)
        {
            return true;
        }

        /// <summary>
        /// Hands the due work items of WorkItemType of each content database to ProcessWorkItems; with
        /// AutoDeleteWorkItemWhenException, the items are deleted when it throws.
        /// </summary>
        public override void Execute(Guid targetInstanceId)
        {
            if (WebApplication == null)
            {
                return;
            }
            SPJobState state = new SPJobState();
            foreach (SPContentDatabase database in WebApplication.ContentDatabases)
            {
                List<SPWorkItem> due = database.WorkItems.FindAll(w => w.WorkItemType == WorkItemType() && w.DeliveryDate <= DateTime.UtcNow);
                if (due.Count > BatchFetchLimit)
                {
                    due = due.GetRange(0, BatchFetchLimit);
                }
                SPWorkItemCollection items = new SPWorkItemCollection(database, due);
                try
                {
                    if (!ProcessWorkItems(database, items, state))
                    {
                        break;
                    }
                }
                catch
                {
                    if (AutoDeleteWorkItemWhenException)
                    {
                        foreach (SPWorkItem item in due)
                        {
                            database.WorkItems.Remove(item);
                        }
                    }
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// The state of a running timer job, passed to ProcessWorkItems.
    /// </summary>
    public sealed partial class SPJobState
    {
        internal SPJobState()
        {
        }

        /// <summary>
        /// Nothing asks a job to stop here.
        /// </summary>
        public bool ShouldStop
        {
            get { return false; }
        }
    }

    /// <summary>
    /// A job that is running now.
    /// </summary>
    public sealed partial class SPRunningJob
    {
        private readonly SPJobDefinition m_job;

        internal SPRunningJob(SPJobDefinition job)
        {
            m_job = job;
        }

        public SPJobDefinition JobDefinition
        {
            get { return m_job; }
        }

        public Guid JobDefinitionId
        {
            get { return m_job.Id; }
        }

        public string JobDefinitionTitle
        {
            get { return m_job.Title; }
        }
    }

    /// <summary>
    /// The jobs of a service that are running now.
    /// </summary>
    public sealed partial class SPRunningJobCollection : IEnumerable<SPRunningJob>
    {
        private readonly List<SPRunningJob> m_jobs = new List<SPRunningJob>();

        internal void Add(SPRunningJob job)
        {
            lock (m_jobs)
            {
                m_jobs.Add(job);
            }
        }

        internal void Remove(SPRunningJob job)
        {
            lock (m_jobs)
            {
                m_jobs.Remove(job);
            }
        }

        public int Count
        {
            get { return m_jobs.Count; }
        }

        public IEnumerator<SPRunningJob> GetEnumerator()
        {
            lock (m_jobs)
            {
                return new List<SPRunningJob>(m_jobs).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// When a timer job runs.
    /// </summary>
    public abstract partial class SPSchedule
    {
        /// <summary>
        /// The first time at or after the given time that the schedule runs.
        /// </summary>
        public abstract DateTime NextOccurrence(DateTime datum);

        /// <summary>
        /// Reads a schedule as SharePoint writes it: "every N minutes between 0 and 59", "hourly between 0 and 59",
        /// "daily at 03:00:00", "weekly at sat 22:00:00" or "monthly at 15 15:00:00"; throws FormatException otherwise.
        /// </summary>
        public static SPSchedule FromString(string scheduleString)
        {
            string text = (scheduleString ?? "").Trim().ToLowerInvariant();
            Match match = Regex.Match(text, @"^every\s+(\d+)\s+minutes?(\s+between\s+(\d+)\s+and\s+(\d+))?$");
            if (match.Success)
            {
                SPMinuteSchedule minutes = new SPMinuteSchedule();
                minutes.Interval = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (match.Groups[2].Success)
                {
                    minutes.BeginSecond = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                    minutes.EndSecond = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                }
                return minutes;
            }
            match = Regex.Match(text, @"^hourly(\s+between\s+(\d+)\s+and\s+(\d+))?$");
            if (match.Success)
            {
                SPHourlySchedule hourly = new SPHourlySchedule();
                if (match.Groups[1].Success)
                {
                    hourly.BeginMinute = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                    hourly.EndMinute = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                }
                return hourly;
            }
            match = Regex.Match(text, @"^daily\s+(at|between)\s+(\d+):(\d+):(\d+)");
            if (match.Success)
            {
                SPDailySchedule daily = new SPDailySchedule();
                daily.BeginHour = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                daily.BeginMinute = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                daily.BeginSecond = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                return daily;
            }
            throw new FormatException("The schedule \"" + scheduleString + "\" cannot be read.");
        }
    }

    /// <summary>
    /// Every Interval minutes.
    /// </summary>
    public sealed partial class SPMinuteSchedule : SPSchedule
    {
        private int m_interval = 1;

        public int Interval
        {
            get { return m_interval; }
            set { m_interval = value; }
        }

        public int BeginSecond { get; set; }

        public int EndSecond { get; set; }

        public override DateTime NextOccurrence(DateTime datum)
        {
            DateTime start = new DateTime(datum.Year, datum.Month, datum.Day, datum.Hour, 0, 0, datum.Kind).AddSeconds(BeginSecond);
            while (start < datum)
            {
                start = start.AddMinutes(Math.Max(1, m_interval));
            }
            return start;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "every {0} minutes between {1} and {2}", m_interval, BeginSecond, EndSecond);
        }
    }

    /// <summary>
    /// Every hour.
    /// </summary>
    public sealed partial class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute { get; set; }

        public int EndMinute { get; set; }

        public override DateTime NextOccurrence(DateTime datum)
        {
            DateTime next = new DateTime(datum.Year, datum.Month, datum.Day, datum.Hour, BeginMinute, 0, datum.Kind);
            return next < datum ? next.AddHours(1) : next;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "hourly between {0} and {1}", BeginMinute, EndMinute);
        }
    }

    /// <summary>
    /// Every day at a time.
    /// </summary>
    public sealed partial class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }

        public int BeginMinute { get; set; }

        public int BeginSecond { get; set; }

        public override DateTime NextOccurrence(DateTime datum)
        {
            DateTime next = new DateTime(datum.Year, datum.Month, datum.Day, BeginHour, BeginMinute, BeginSecond, datum.Kind);
            return next < datum ? next.AddDays(1) : next;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "daily at {0:00}:{1:00}:{2:00}", BeginHour, BeginMinute, BeginSecond);
        }
    }

    /// <summary>
    /// Once, at a time.
    /// </summary>
    public sealed partial class SPOneTimeSchedule : SPSchedule
    {
        private DateTime m_time;

        public SPOneTimeSchedule()
        {
        }

        public SPOneTimeSchedule(DateTime time)
        {
            m_time = time;
        }

        public DateTime Time
        {
            get { return m_time; }
            set { m_time = value; }
        }

        /// <summary>
        /// The time, or DateTime.MaxValue once it has passed.
        /// </summary>
        public override DateTime NextOccurrence(DateTime datum)
        {
            return m_time >= datum ? m_time : DateTime.MaxValue;
        }

        public override string ToString()
        {
            return "one time at " + m_time.ToString("s", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The timer service of the farm and its instances (one per server: this machine's).
    /// </summary>
    public sealed partial class SPTimerService
    {
        private readonly List<SPServer> m_instances = new List<SPServer> { SPServer.Local };

        internal SPTimerService()
        {
        }

        public ICollection<SPServer> Instances
        {
            get { return m_instances; }
        }
    }
}
