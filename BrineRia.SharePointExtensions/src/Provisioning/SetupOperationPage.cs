/*
 * An application page that lists setup definitions from a gallery and runs the selected one
 * against a site. On first load, the operation list is bound to the gallery's items. Clicking Run
 * shows a SharePoint long-operation wait screen and executes the setup through SetupProvisioner,
 * with this page as result delegate so each finished action appears as a status line. It then
 * redirects to default.aspx. A non-successful result or an exception adds lvl and msg query
 * parameters to that redirect, and OnLoad reads them back to show the message panel.
 */
using System;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using BrineRia.SharePointExtensions.Galleries;
using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning
{
    public class SetupOperationPage : LayoutsPageBase, ISetupResultDelegate
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SetupOperationPage));
        /// <summary>
        /// Query keys written by Run's redirect and read back by OnLoad.
        /// </summary>
        private const string QueryStringLevel = "lvl";
        private const string QueryStringMessage = "msg";

        protected Panel MessagePanel;
        protected Label MessageLabel;
        protected SiteAdministrationSelector SiteSelector;
        protected ListControl LstOperation;
        protected Button BtnRun;

        /// <summary>
        /// Name of a web application property whose value is parsed as a condition and passed as
        /// SetupOptions.AllowElevated; when it is empty, no condition is set.
        /// </summary>
        public string AllowElevatedProperty { get; set; }

        //
        // Page Life Cycle Events
        //

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Controls may be missing from the page markup, hence the null checks before wiring
            // events.
            if (SiteSelector != null)
            {
                SiteSelector.ContextChange += new EventHandler(OnSiteContextChange);
            }

            if (BtnRun != null)
            {
                BtnRun.Click += new EventHandler(this.BtnRun_Click);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            HttpRequest request = this.Context.Request;

            // message from URL
            string level = request.QueryString[QueryStringLevel];
            // Only the level decides visibility; a message without a level is set on the label but
            // stays hidden.
            bool hasMessage = !String.IsNullOrEmpty(level);

            if (MessagePanel != null)
            {
                MessagePanel.Visible = hasMessage;
            }
            if (MessageLabel != null)
            {
                // Encoded because the text comes straight from the query string and the label
                // renders it as markup.
                MessageLabel.Text = HttpUtility.HtmlEncode(request.QueryString[QueryStringMessage]);
            }

            // Bound only on the first request. On postback the list keeps its items through view
            // state, so the user's selection survives until BtnRun_Click reads it.
            if (!IsPostBack)
            {
                GalleryContext gctx = GetGalleryContext();
                SetupGallery gallery = GetGallery(gctx);

                LstOperation.DataSource = gallery.GetGalleryItems();
                LstOperation.DataBind();
            }

            base.OnLoad(e);
        }

        //
        // Page Control Events
        //

        private void OnSiteContextChange(object sender, EventArgs e)
        {
            // Run stays enabled only while a site is selected.
            bool enable = (SiteSelector.CurrentItem != null);

            if (BtnRun != null)
            {
                BtnRun.Enabled = enable;
            }
        }

        protected void BtnRun_Click(object sender, EventArgs e)
        {
            if (this.Page.IsValid)
            {
                // The item's text becomes the title on the wait screen, and its value is the setup
                // path handed to SetupProvisioner.
                this.Run(LstOperation.SelectedItem.Text, LstOperation.SelectedValue);
            }
        }

        //
        // Protected Methods
        // -----------------

        private GalleryContext GetGalleryContext()
        {
            return GalleryContext.GetContext();
        }

        /// <summary>
        /// Without a visible site selector, the request's own context is used. With a visible
        /// selector but no choice, null is returned. Otherwise the chosen site is opened by its
        /// URL.
        /// </summary>
        private SharePointContext GetExecutionContext()
        {
            if ((SiteSelector == null) || !SiteSelector.Visible)
            {
                return SharePointContext.GetContext(Context);
            }
            else if (SiteSelector.CurrentItem == null)
            {
                return null;
            }

            return SharePointContext.Open(SiteSelector.CurrentItem.Url);
        }

        private SetupGallery GetGallery()
        {
            return GetGallery(this.GetGalleryContext());
        }

        private SetupGallery GetGallery(GalleryContext gctx)
        {
            return SetupGallery.Create(gctx, GetGalleryConfiguration(gctx));
        }

        /// <summary>
        /// Gets the GalleryConfiguration
        /// </summary>
        protected virtual GalleryConfiguration GetGalleryConfiguration(GalleryContext gctx)
        {
            // A gallery configured under this section and name takes precedence. Otherwise
            // setup.xml files are listed from the directory returned by
            // GetGalleryConfigurationPath.
            GalleryConfiguration gallery = GalleryService.GetConfiguration(gctx, "BrineRia.Provisioning/Galleries", "Setup");
            if (gallery == null)
            {
                string directory = GetGalleryConfigurationPath(gctx);
                s_log.Debug(string.Format("Reading setup definitions from path {0}...", directory));

                gallery = new GalleryConfiguration(directory, "", "setup.xml", GalleryType.DirectoryList);
            }
            return gallery;
        }

        protected virtual string GetGalleryConfigurationPath(GalleryContext gctx)
        {
            return this.MapPath(null);
        }

        /// <summary>
        /// Returns null, leaving elevated execution without a condition, in three cases: no
        /// property name is set, the property is empty on the web application, or the text fails to
        /// parse. Parse failures are only logged.
        /// </summary>
        protected virtual ICondition GetAllowElevatedCondition(SharePointContext spctx)
        {
            string propertyName = GetAllowElevatedProperty(spctx);

            // variables are not set
            if (string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            // allow elevated property is not set
            string conditionString = PropertyUtility.GetWebApplicationProperty(spctx.Site.WebApplication, propertyName);
            if (string.IsNullOrEmpty(conditionString))
            {
                return null;
            }

            // try parse
            try
            {
                return ConditionFactory.Parse(conditionString);
            }
            catch (Exception e)
            {
                s_log.Error(string.Format("Failed to parse allow elevated condition from {0}: {1}", propertyName, conditionString), e);
            }

            return null;
        }

        protected virtual string GetAllowElevatedProperty(SharePointContext spctx)
        {
            return this.AllowElevatedProperty;
        }

        private void Run(string setupTitle, string setupPath)
        {
            SPLongOperation uiLoop = null;
            try
            {
                uiLoop = new SPLongOperation(this);
                uiLoop.LeadingHTML = string.Format("Running <b>{0}</b> Setup", setupTitle);
                uiLoop.TrailingHTML = string.Format("Please wait until the operation finished");
                // After Begin, the wait page has been sent to the browser, so the outcome reaches
                // the user only through End's redirect, not through this page's markup.
                uiLoop.Begin();
                // Required so that ActionExecuted can push status lines into the wait page.
                LongOperationStatusUpdate.PrepareForStatusUpdateSupport(this);

                SharePointContext spctx = GetExecutionContext();

                SetupOptions options = new SetupOptions();
                options.Gallery = this.GetGallery();
                options.ResultDelegate = this;
                options.AllowElevated = GetAllowElevatedCondition(spctx);

                SetupResult result = SetupProvisioner.Execute(spctx, setupPath, options);

                StringBuilder redirect = new StringBuilder();
                // Any level above Successful adds lvl and msg, so the target page shows its
                // message panel. A successful run redirects with an empty query string and no
                // panel.
                if (result.Level > SetupResultLevel.Successful)
                {
                    redirect.Append("lvl=");
                    redirect.Append(SPEncode.UrlEncode(result.Level.ToString()));
                    redirect.Append("&msg=");
                    redirect.Append(SPEncode.UrlEncode(""));
                }
                uiLoop.End("default.aspx", SPRedirectFlags.Static, this.Context, redirect.ToString());
            }
            catch (System.Threading.ThreadAbortException)
            {
                // no error handling for SharePoint redirect call
                throw;
            }
            catch (Exception e)
            {
                // Failures after the long operation exists are reported by redirecting with the
                // ActionFailed level and the exception message. If SPLongOperation itself could
                // not be created, the error is only logged.
                s_log.Error(string.Format("Running operation failed."), e);
                if (uiLoop != null)
                {
                    uiLoop.End("default.aspx", SPRedirectFlags.Static, this.Context,
                        "lvl=" + SPEncode.UrlEncode(SetupResultLevel.ActionFailed.ToString()) + "&msg=" + SPEncode.UrlEncode(e.Message));
                }
            }
            finally
            {
                if (uiLoop != null)
                {
                    // Disposed in every path, including the redirect's thread abort.
                    uiLoop.Dispose();
                }
            }
        }

        //
        // ISetupResultDelegate Members
        //

        void ISetupResultDelegate.ActionExecuted(string name, string title, SetupActionResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<span style=\"");
            // Actions at ActionFailed or a higher level are shown in red; a null result uses the
            // default color.
            if ((result != null) && (result.Level >= SetupResultLevel.ActionFailed))
                sb.Append("color:red;");
            sb.Append("\">");
            sb.Append(title);
            sb.Append("</span>");

            // Appends the line to the wait page that Run prepared for status updates.
            LongOperationStatusUpdate.UpdateStatus(this, sb.ToString());
        }
    }
}
