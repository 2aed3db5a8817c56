/*
 * Administration page for the setup timer job of the current site's web application. On init it
 * reads whether the job is activated, along with its last and next run times, and shows or wires
 * the Run, Run Now and Install buttons to match. Run queues the setup chosen in LstOperation
 * through SetupJobProcessor and then refreshes the cached job state. Run Now only triggers the
 * job, and Install activates it for farm administrators. The public properties format that state,
 * and DataBind runs on first load and after Run or Install so bound values stay current.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Galleries;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.Provisioning.Jobs {
    /// <summary>
    /// Administration page for running a setup.
    /// </summary>
    public class SetupRunPage : LayoutsPageBase {
        protected Button BtnRun;
        protected Button BtnRunNow;
        protected Button BtnInstall;
        protected ListControl LstOperation;
        protected Label LblMessage;

        /// <summary>
        /// In the central administration web application, site administrator rights are always
        /// required; elsewhere the base page decides.
        /// </summary>
        protected override bool RequireSiteAdministrator => base.Site.WebApplication.IsAdministrationWebApplication || base.RequireSiteAdministrator;

        /// <summary>
        /// Filled by IsJobActivated; while null, JobLastRun and JobNextRun show "(Unknown)".
        /// </summary>
        private DateTime? lastRun;
        private DateTime? nextRun;
        private int? workItemCount;

        #region Properties

        public bool JobInstalled { get; private set; }

        /// <summary>
        /// Builds a new gallery from the configuration on every access; nothing is cached.
        /// </summary>
        public SetupGallery Gallery => SetupGallery.Create(null, GalleryService.GetConfiguration(GalleryContext.GetContext(), "BrineRia.Provisioning/Galleries", "Setup"));

        public string JobLastRun => (lastRun != null) ? lastRun.Value.ToString("g") : "(Unknown)";

        public string JobNextRun => (nextRun != null) ? nextRun.Value.ToString("g") : "(Unknown)";

        /// <summary>
        /// Counts the site's work items on first read and caches the count until Run clears it.
        /// </summary>
        public int JobWorkItems {
            get {
                // lazy loading
                if (workItemCount == null) {
                    workItemCount = GetWorkitemCount();
                }
                return workItemCount.GetValueOrDefault();
            }
        }
        #endregion
        #region Events

        protected override void OnInit(EventArgs e) {
            base.OnInit(e);
            InitializeControls();
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // On postbacks, binding is left to Run and Install, which call DataBind themselves
            // after changing state.
            if (!Page.IsPostBack) {
                DataBind();
            }
        }

        #endregion
        #region Helpers

        private void InitializeControls() {
            SPWebApplication webApp = GetWebApplication();
            // Without a web application, the job counts as not installed.
            JobInstalled = (webApp != null) && SetupJobInstaller.IsJobActivated(webApp, out lastRun, out nextRun);
            if (BtnRun != null) {
                BtnRun.Visible = JobInstalled;
                BtnRun.Click += BtnRun_Click;
            }
            if (BtnRunNow != null) {
                BtnRunNow.Visible = JobInstalled;
                BtnRunNow.Click += BtnRunNow_Click;
            }
            if (BtnInstall != null) {
                // Install is hidden when the job is already active or there is no web application.
                // It is shown but disabled for users who are not farm administrators, and only
                // farm administrators get the click handler.
                if ((webApp == null) || JobInstalled) {
                    BtnInstall.Visible = false;
                } else {
                    if (!SPFarm.Local.CurrentUserIsAdministrator()) {
                        BtnInstall.Enabled = false;
                    } else {
                        BtnInstall.Click += BtnInstall_Click;
                    }
                }
            }
        }

        private int GetWorkitemCount() {
            return SetupJobInstaller.GetWorkItemCount(this.Site);
        }

        protected void BtnRun_Click(object sender, EventArgs e) {
            if (Page.IsValid) {
                // Queues the selected definition without triggering the job, since runNow is false
                // here.
                this.Run(this.LstOperation.SelectedValue, false);
            }
        }

        protected void BtnRunNow_Click(object sender, EventArgs e) {
            if (Page.IsValid) {
                this.RunNow();
            }
        }

        protected void BtnInstall_Click(object sender, EventArgs e) {
            SPWebApplication webApplication = GetWebApplication();
            if (webApplication == null) {
                return;
            }
            SetupJobInstaller.Install(webApplication);
            // Re-reads the job state after installing so the buttons reflect the new activation.
            InitializeControls();
            DataBind();
        }

        private void Run(string definitionName, bool runNow) {
            try {
                var ctx = SharePointContext.GetContext(Context);
                // A false result from StartJob means nothing was queued, so the job is neither
                // triggered nor its state refreshed.
                if (!SetupJobProcessor.StartJob(ctx, Gallery.GetSetup(definitionName))) {
                    ShowMessage("Job NOT added to queue.");
                    return;
                }
                ShowMessage("Successfully created a job entry.");
                var webApp = GetWebApplication();
                if (runNow) {
                    SetupJobInstaller.RunNow(webApp);
                }
                // Clearing the cached count makes JobWorkItems query again on the next binding.
                // The job times are re-read for the same reason.
                workItemCount = null;
                SetupJobInstaller.IsJobActivated(webApp, out lastRun, out nextRun);
                DataBind();
            } catch (Exception ex) {
                s_log.Error(string.Format("Running operation failed."), ex);
                ShowMessage("Job NOT added to queue." + ex.Message);
            }
        }

        private void ShowMessage(string msg) {
            if (LblMessage != null) {
                LblMessage.Text = msg;
            }
        }

        private void RunNow() {
            try {
                SPWebApplication webApp = this.GetWebApplication();

                SetupJobInstaller.RunNow(webApp);
                ShowMessage("Job started");
            } catch (Exception ex) {
                ShowMessage("Job NOT started");
                s_log.Error(string.Format("Running operation failed."), ex);
            }
        }

        private SPWebApplication GetWebApplication() {
            return this.Site.WebApplication;
        }

        #endregion
        #region Logging
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SetupRunPage));
        #endregion

    }
}
