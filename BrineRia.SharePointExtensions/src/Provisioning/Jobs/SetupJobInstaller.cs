/*
 * Registers, removes, inspects and reschedules a recurring timer job of type SetupJobDefinition on
 * a SharePoint web application, and can also queue a one-time run of it. Each static entry point
 * builds a short-lived instance from either a feature receiver's feature or a web application,
 * then calls one instance method on it. The instance holds the web application and, when one can
 * be resolved, the feature. The job name, title and schedule come from that feature's properties,
 * and fall back to constants when no feature is available. Install removes any job of the same
 * name before creating a new one, and the status checks look the job up by that same name.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Jobs
{
    internal sealed class SetupJobInstaller
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SetupJobInstaller));
        /// <summary>
        /// Feature property keys that can override the job name, title and schedule. They are read
        /// through FeatureUtility.GetProperty.
        /// </summary>
        private const string JobNameFeatureProperty = "JobName";
        private const string JobTitleFeatureProperty = "JobTitle";
        private const string ScheduleFeatureProperty = "JobSchedule";
        /// <summary>
        /// Name and title defaults apply only when no feature was resolved. With a feature present,
        /// a missing name or title property falls back to the feature definition's display name
        /// instead.
        /// </summary>
        private const string JobNameDefault = "BrineRia.SharePointExtensions.Provisioning.ActionsJob";
        private const string JobTitleDefault = "Example.Portal: Setup Job";
        /// <summary>
        /// Schedule text parsed by SPSchedule.FromString in Install. It is used both when no
        /// feature was resolved and when the feature lacks a JobSchedule property.
        /// </summary>
        private const string ScheduleDefault = "every 5 minutes";

        /// <summary>
        /// Target of every job operation. When it is null, Install, Uninstall and RunOnce throw
        /// ApplicationException, while Exists and GetStatus return false.
        /// </summary>
        private readonly SPWebApplication webApplication;
        /// <summary>
        /// Source of the job settings. It stays null when the lookup fails or no feature id is
        /// configured, which switches the three getters to the constants.
        /// </summary>
        private readonly SPFeature feature;

        public static void Install(SPFeatureReceiverProperties properties)
        {
            SetupJobInstaller sji = new SetupJobInstaller(properties);
            sji.Install();
        }

        public static void Install(SPWebApplication webApp)
        {
            SetupJobInstaller sji = new SetupJobInstaller(webApp);
            sji.Install();
        }

        public static void Uninstall(SPFeatureReceiverProperties properties)
        {
            SetupJobInstaller sji = new SetupJobInstaller(properties);
            sji.Uninstall();
        }

        public static void Uninstall(SPWebApplication webApp)
        {
            SetupJobInstaller sji = new SetupJobInstaller(webApp);
            sji.Uninstall();
        }

        public static void RunNow(SPWebApplication webApp)
        {
            SetupJobInstaller sji = new SetupJobInstaller(webApp);
            sji.RunNow();
        }

        /// <summary>
        /// The instance is created and the one-time job is written inside
        /// RunWithElevatedPrivileges, so the job definition is saved under the application pool
        /// identity rather than the calling user.
        /// </summary>
        public static void RunOnce(SPWebApplication webApp, string weburl)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                SetupJobInstaller sji = new SetupJobInstaller(webApp);
                sji.RunOnce(weburl);
            });
        }

        public static void ClearQuery(SPWebApplication webApp)
        {
            SetupJobInstaller sji = new SetupJobInstaller(webApp);
            sji.ClearWorkItems();
        }

        /// <summary>
        /// Returns an instance to callers that need several instance calls on one web application,
        /// such as IsUpdateAllowed, LoadSchedule and SaveSchedule.
        /// </summary>
        internal static SetupJobInstaller Create(SPWebApplication webapp)
        {
            return new SetupJobInstaller(webapp);
        }

        internal static bool IsJobActivated(SPWebApplication webapp)
        {
            SetupJobInstaller sji = new SetupJobInstaller(webapp);
            return sji.IsActivate();
        }

        /// <summary>
        /// Unlike the single-argument overload, this one also reports the last and next run times.
        /// Both outputs stay null when the job is missing, disabled, or the lookup throws.
        /// </summary>
        internal static bool IsJobActivated(SPWebApplication webapp, out Nullable<DateTime> lastRun, out Nullable<DateTime> nextRun)
        {
            SetupJobInstaller sji = new SetupJobInstaller(webapp);
            return sji.GetStatus(webapp, out lastRun, out nextRun);
        }

        /// <summary>
        /// Only a non-null web application that is not the Central Administration application
        /// qualifies; nothing else is checked.
        /// </summary>
        internal static bool IsRunOnceAllowed(SPWebApplication webapp)
        {
            if (webapp == null)
                return false;

            // Skip administration web application
            if (webapp.IsAdministrationWebApplication)
                return false;

            return true;
        }

        /// <summary>
        /// Counts queued work items of the setup work item type in the site's content database.
        /// This is the same type id that SetupJobProcessor.CreateJob uses when it adds items.
        /// </summary>
        internal static int GetWorkItemCount(SPSite site)
        {
            return SPWorkItemCollection.GetWorkItemCount(site.ContentDatabase, Jobs.SetupJobConstants.JobWorkItemTypeId);
        }

        /// <summary>
        /// Chains to the feature constructor, so the web application is derived from the feature
        /// through FeatureUtility.
        /// </summary>
        private SetupJobInstaller(SPFeatureReceiverProperties properties) : this(properties.Feature)
        {
        }
        private SetupJobInstaller(SPFeature feature)
        {
            this.feature = feature;
            this.webApplication = FeatureUtility.GetFeatureWebApplication(feature);
        }
        /// <summary>
        /// Looks up the job feature on the web application by SetupJobConstants.JobFeatureId. The
        /// lookup is skipped for an empty id or a null web application. A failing lookup is logged
        /// and leaves feature null, so the default name, title and schedule apply.
        /// </summary>
        private SetupJobInstaller(SPWebApplication webApp)
        {
            this.webApplication = webApp;
            if ((webApplication != null) && (SetupJobConstants.JobFeatureId != Guid.Empty))
            {
                try
                {
                    feature = webApp.Features[SetupJobConstants.JobFeatureId];
                }
                catch (Exception e)
                {
                    if (s_log.IsErrorEnabled)
                        s_log.Error(string.Format("Failed get feature '{1}' in webapplication '{0}'.", webApp.Name, Jobs.SetupJobConstants.JobFeatureId), e);
                }
            }
        }

        /// <summary>
        /// The name under which the recurring job is registered and later found by Uninstall,
        /// Exists, GetStatus and GetJob. Changing how it is derived orphans jobs that were
        /// installed under the old name.
        /// </summary>
        private string GetJobName()
        {
            if (feature == null)
                return JobNameDefault;

            return FeatureUtility.GetProperty(feature, JobNameFeatureProperty, feature.Definition.DisplayName);
        }
        private string GetJobTitle()
        {
            if (feature == null)
                return JobTitleDefault;

            return FeatureUtility.GetProperty(feature, JobTitleFeatureProperty, feature.Definition.DisplayName);
        }
        /// <summary>
        /// Unlike name and title, a missing schedule property falls back to ScheduleDefault, not to
        /// the display name.
        /// </summary>
        private string GetJobSchedule()
        {
            if (feature == null)
                return ScheduleDefault;

            return FeatureUtility.GetProperty(feature, ScheduleFeatureProperty, ScheduleDefault);
        }

        /// <summary>
        /// Installs the setup job definition in job definition collection
        /// </summary>
        public void Install()
        {
            // Removing first makes a repeated install replace the existing definition instead of
            // adding a second one. Uninstall raises the same ApplicationException for a null web
            // application.
            Uninstall();

            SPWebApplication webApp = webApplication;
            if (webApp == null)
            {
                string msg = string.Format("Error installing, webApp is null");
                if (s_log.IsErrorEnabled)
                    s_log.Error(msg);
                throw new ApplicationException(msg);
            }

            if (s_log.IsDebugEnabled)
                s_log.Debug(string.Format("Configuring Setup Job for site {0} ", webApplication.Name));

            // create job
            string jobName = GetJobName();
            string schedule = GetJobSchedule(); // every 5 minutes

            try
            {
                SetupJobDefinition job = new SetupJobDefinition(jobName, webApp);
                job.Title = GetJobTitle();

                SPSchedule jobSchedule = null;
                // This branch is reached only when the resolved schedule text is null or empty. It
                // uses a fixed 10-minute SPMinuteSchedule rather than ScheduleDefault.
                if (String.IsNullOrEmpty(schedule))
                {
                    jobSchedule = new SPMinuteSchedule();
                    ((SPMinuteSchedule)jobSchedule).Interval = 10;

                    if (s_log.IsDebugEnabled)
                        s_log.Debug(string.Format("Using minute time schedule"));
                }
                else
                {
                    // Parses text such as the default "every 5 minutes" into the matching
                    // SPSchedule subclass. Unparseable text throws, and the catch below logs it
                    // and rethrows.
                    jobSchedule = SPSchedule.FromString(schedule);

                    if (s_log.IsDebugEnabled)
                        s_log.Debug(string.Format("Using schedule {0}: {1}", jobSchedule.GetType().Name, jobSchedule.ToString()));
                }
                job.Schedule = jobSchedule;

                // Update persists the definition to the farm configuration; until then the job is
                // not registered.
                job.Update();

                if (s_log.IsInfoEnabled)
                    s_log.Info(string.Format("Created Setup Job '{0}' with schedule {1}.", job.Id, job.Schedule));
            }
            catch (Exception e)
            {
                if (s_log.IsErrorEnabled)
                    if (s_log.IsErrorEnabled)
                        s_log.Error(string.Format("Creating Setup Job failed. {0}", e.Message), e);

                // Rethrows after logging, so a feature activation that calls Install fails instead
                // of silently leaving no job.
                throw;
            }
        }

        /// <summary>
        /// Uninstall the job definitions
        /// </summary>
        public void Uninstall()
        {
            if (s_log.IsDebugEnabled)
                s_log.Debug("Uninstalling Setup job");

            SPWebApplication webApp = webApplication;
            if (webApp == null)
            {
                string msg = string.Format("Error uninstalling, webApp is null");
                if (s_log.IsErrorEnabled)
                    s_log.Error(msg);
                throw new ApplicationException(msg);
            }

            string jobName = GetJobName();

            try
            {
                // GetValue returns null when no job with this name exists, which is the normal
                // case on a first install.
                SetupJobDefinition deleteJob = webApp.JobDefinitions.GetValue<SetupJobDefinition>(jobName);
                if (deleteJob == null)
                {
                    if (s_log.IsInfoEnabled)
                        s_log.Info(string.Format("Job '{0}' does not exists.", jobName));
                }
                else
                {
                    if (s_log.IsDebugEnabled)
                        s_log.Debug(string.Format("Deleting Job '{1}' ({0})...", deleteJob.Id, jobName));

                    webApp.JobDefinitions.Remove(deleteJob.Id);

                    if (s_log.IsInfoEnabled)
                        s_log.Info(string.Format("Reminder Job {0} uninstalled.", jobName));
                }
            }
            catch (Exception e)
            {
                if (s_log.IsErrorEnabled)
                    s_log.Error("Removing Setup Job failed", e);
                throw;
            }
            if (s_log.IsDebugEnabled)
                s_log.Debug("done uninstalling");
        }

        /// <summary>
        /// Creates the OneTime job.
        /// </summary>
        public void RunOnce(string webUrl)
        {
            SPWebApplication webApp = webApplication;
            if (webApp == null)
            {
                string msg = string.Format("Error installing, webApp is null");
                if (s_log.IsErrorEnabled)
                    s_log.Error(msg);
                throw new ApplicationException(msg);
            }

            if (s_log.IsDebugEnabled)
                s_log.Debug(string.Format("Configuring OneTime Setup Job for webapplication {0} ", webApp.Name));

            // The suffix keeps the one-time job apart from the recurring one. Uninstall, Exists,
            // GetStatus and GetJob look up the plain name only, so they never see or remove this
            // job.
            string jobName = GetJobName() + ".RUNONE";

            try
            {
                // create job
                SetupJobDefinition job = new SetupJobDefinition(jobName, webApp);
                job.Title = GetJobTitle() + " (One-Time)";

                // The single run is scheduled two minutes after the server's local current time.
                SPSchedule jobSchedule = new SPOneTimeSchedule(DateTime.Now.AddMinutes(2));
                job.Schedule = jobSchedule;

                job.Update();

                if (s_log.IsInfoEnabled)
                    s_log.Info(string.Format("Created OneTime Setup Job for site {0} with schedule {1}.", job.Id, job.Schedule));
            }
            catch (Exception e)
            {
                if (s_log.IsErrorEnabled)
                    s_log.Error("Creating OneTime Setup Job failed", e);
                throw;
            }

            if (s_log.IsInfoEnabled)
                s_log.Info("Successfully activated Setup Job (oneTime)");
        }

        public void RunNow()
        {
            // Uses the recurring job found by its plain name, not the one-time job.
            SetupJobDefinition job = (SetupJobDefinition)GetJob();
            job.RunNow();
        }

        internal bool IsActivate()
        {
            return Exists(webApplication, true);
        }

        internal bool IsInstalled()
        {
            return Exists(webApplication, false);
        }

        /// <summary>
        /// With onlyEnabled true, a disabled job counts as absent; with false, any registered job
        /// counts. Lookup errors are logged as warnings and reported as false.
        /// </summary>
        private bool Exists(SPWebApplication webApp, bool onlyEnabled)
        {
            // check if webapp exists
            bool isActive = false;
            if (webApp == null)
                return isActive;

            try
            {
                // check job exists
                string jobName = GetJobName();
                SetupJobDefinition job = webApp.JobDefinitions.GetValue<SetupJobDefinition>(jobName);

                isActive = (job != null) && (!onlyEnabled || !job.IsDisabled);
            }
            catch (Exception e)
            {
                if (s_log.IsWarnEnabled)
                    s_log.Warn(string.Format("Unable to get registered timer job state for web {0}", webApplication.Name), e);
            }
            return isActive;
        }

        private bool GetStatus(SPWebApplication webApp, out Nullable<DateTime> lastRun, out Nullable<DateTime> nextRun)
        {
            lastRun = null;
            nextRun = null;

            // check if webapp exists
            bool isActive = false;
            if (webApp == null)
                return isActive;

            try
            {
                // check job exists
                string jobName = GetJobName();
                SetupJobDefinition job = webApp.JobDefinitions.GetValue<SetupJobDefinition>(jobName);

                // Disabled jobs report false and leave both times null, just like missing jobs.
                isActive = (job != null) && (!job.IsDisabled);
                if (isActive)
                {
                    lastRun = job.LastRunTime;

                    if (job.Schedule != null)
                        nextRun = job.Schedule.NextOccurrence(job.LastRunTime.AddMinutes(1));
                }
            }
            catch (Exception e)
            {
                if (s_log.IsWarnEnabled)
                    s_log.Warn(string.Format("Unable to get registered timer job state for web {0}. {1}", webApplication.Name, e.Message));
            }
            return isActive;
        }

        internal void ClearWorkItems()
        {
        }

        /// <summary>
        /// Schedule edits are limited to users who are administrators of the web application's
        /// farm.
        /// </summary>
        internal bool IsUpdateAllowed()
        {
            if (webApplication == null)
                return false;

            return webApplication.Farm.CurrentUserIsAdministrator();
        }

        /// <summary>
        /// Returns null when either the web application or the job is missing, so callers can tell
        /// "no job" apart from a real schedule.
        /// </summary>
        internal SPSchedule LoadSchedule()
        {
            if (webApplication == null)
                return null;

            SPJobDefinition job = GetJob();
            if (job == null)
                return null;

            return job.Schedule;
        }

        /// <summary>
        /// Replaces the recurring job's schedule and persists it with Update; if the job is
        /// missing, nothing happens.
        /// </summary>
        internal void SaveSchedule(SPSchedule schedule)
        {
            SPJobDefinition job = GetJob();
            if (job == null)
                return;

            job.Schedule = schedule;
            job.Update();

            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("Successfully changed job '{0}' to schedule '{1}'.", job.Name, job.Schedule));
        }

        internal void SaveUrls(string urls)
        {
            System.Collections.Hashtable properties = webApplication.Properties;
            webApplication.Update();

            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("Successfully updated settings in webapplication '{0}'.", webApplication.Name));
        }

        /// <summary>
        /// An empty name returns null before any lookup.
        /// </summary>
        private SPJobDefinition GetJob()
        {
            string jobName = GetJobName();
            if (string.IsNullOrEmpty(jobName))
                return null;

            return GetJob(jobName);
        }

        private SPJobDefinition GetJob(string jobName)
        {
            SPJobDefinition job = null;

            job = webApplication.JobDefinitions.GetValue<SetupJobDefinition>(jobName);

            return job;
        }
    }
}
