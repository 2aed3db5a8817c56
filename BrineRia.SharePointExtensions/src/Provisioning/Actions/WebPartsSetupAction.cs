/*
 * Opens the shared-scope web part manager of the page file in the context and runs the child
 * actions against it, so actions deriving from FindWebPartSetupAction can read the manager from
 * the sub-context. Around that run it may check the file out and back in, and it supplies a
 * temporary HttpContext bound to ctx.Web when none exists. Failures other than handled
 * object-deleted errors are logged and swallowed. The finally block disposes the manager, checks
 * the file in and removes the temporary context, in that order.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Meetings;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using System.Web;

using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Action for manage webparts
    /// </summary>
    [SetupAction("WebParts")]
    public sealed class WebPartsSetupAction : CompositeSetupAction {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(WebPartsSetupAction));

        #region Fields
        private ICondition forceCheckout;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public WebPartsSetupAction()
            : base("WebParts") {
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the force checkout.
        /// </summary>
        /// <value>The force checkout.</value>
        [Browsable(true)]
        public ICondition ForceCheckout {
            get {
                return this.forceCheckout;
            }
            set {
                this.forceCheckout = value;
            }
        }

        /// <summary>
        /// WebParts required actions.
        /// </summary>
        protected override bool RequiresActions {
            get {
                return true;
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Executes the loop.
        /// </summary>
        /// <returns></returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            SPFile file = ctx.GetSubobject<SPFile>();
            // Without an SPFile in the context, the action does nothing and returns null.
            if (file == null) {
                return null;
            }

            return ExecuteWebParts(ctx, file);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Executes the web parts.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private SetupActionResult ExecuteWebParts(SetupContext ctx, SPFile file) {
            SPLimitedWebPartManager originalWebPartManager = null;
            Boolean createdHttpContext = false;

            #region Check SPFile exists or not
            String fileUrl = file.Url;
            // A missing page gives a warning and a null result, not an error.
            if (!file.Exists) {
                ctx.Log.Warn(String.Format("Page {0} for webparts not found", fileUrl));
                return null;
            }
            #endregion

            #region Checkout SPFile if need
            bool canceledCheckout = false;
            bool checkedOut = false;
            // The status is read before the subactions run; it is stored in the sub-context
            // afterwards only when a policy name exists for it.
            FileStatus fs = FileStatus.GetFileStatus(file);
            bool forceCheckout = RequiresCheckout(ctx);
            // Checkout happens only when the ForceCheckout condition holds and the utility reports
            // that the file needs it. A failed checkout is logged and the subactions still run,
            // with checkedOut left false so no check-in follows.
            if (forceCheckout && FileUtilityEx.RequiresFileCheckoutOrOverwrite(file)) {
                ctx.Log.Info(String.Format("File {0} requires checkout for webparts", file.ServerRelativeUrl));
                if (!canceledCheckout) {
                    try {
                        file.CheckOut();
                        checkedOut = true;
                    } catch (Exception ex) {
                        ctx.Log.Warn(String.Format("File {0} checkout failed. {1}", file.ServerRelativeUrl, ex.Message));
                    }
                }
            }
            #endregion

            SetupActionResult value = null;
            try {
                // A temporary context, carrying ctx.Web under "HttpHandlerSPWeb", is created only
                // when none exists. createdHttpContext makes the finally block remove only a
                // context created here.
                if (HttpContext.Current == null) {
                    createdHttpContext = true;
                    HttpRequest dummyRequest = new HttpRequest(String.Empty, ctx.Web.Url, String.Empty);
                    HttpContext.Current = new HttpContext(dummyRequest, new HttpResponse(new StringWriter()));
                    HttpContext.Current.Items["HttpHandlerSPWeb"] = ctx.Web;
                }

                // Shared scope means the changes affect the page for all users, not a personal
                // view.
                originalWebPartManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                // The sub-context carries the manager to the children, which fetch it with
                // GetSubobject<SPLimitedWebPartManager>.
                SetupContext subCtx = new SetupContext(ctx, null, originalWebPartManager);
                #region Scan webparts on page
                ctx.Log.Info(String.Format("Webparts for page {0} ...", fileUrl));
                value = ExecuteSubactions(subCtx);
                #endregion

                #region Save status of file if need
                if (fs != null) {
                    string defaultValue = FileStatus.GetPolicyName(file, fs);
                    if (defaultValue != null) {
                        subCtx["FileStatus"] = fs;
                    }
                }
                #endregion
            } catch (ObjectDeletedScanException ex) {
                // An object-deleted error is rethrown unless the handler accepts it. SPException
                // and FileNotFoundException are logged as warnings and other exceptions as errors;
                // in each logged case the method returns whatever value already held.
                if (!HandleObjectDeletedException(ctx, ex)) {
                    throw;
                }
            } catch (SPException ex) {
                if (ctx.Log.IsWarnEnabled) {
                    ctx.Log.Warn(String.Format("Failed to scan webparts on page {0}. {1}", fileUrl, ex.Message));
                }
            } catch (FileNotFoundException ex) {
                if (ctx.Log.IsWarnEnabled) {
                    ctx.Log.Warn(String.Format("Failed to load webparts on page {0}. {1}", fileUrl, ex.Message));
                }
            } catch (Exception ex) {
                if (ctx.Log.IsErrorEnabled) {
                    ctx.Log.Error(String.Format("Failed to scan webparts on page {0}. {1}", fileUrl, ex.Message), ex);
                }
            } finally {
                if (originalWebPartManager != null) {
                    // The web held by the manager is disposed together with the manager.
                    originalWebPartManager.Web.Dispose();
                    originalWebPartManager.Dispose();
                }

                if (checkedOut) {
                    try {
                        // Checks in with an empty comment, and only when this action did the
                        // checkout.
                        file.CheckIn(String.Empty);
                    } catch (Exception ex) {
                        ctx.Log.Warn(String.Format("File {0} checkin failed. {1}", file.ServerRelativeUrl, ex.Message));
                    }
                }

                if (createdHttpContext) {
                    HttpContext.Current.Items.Clear();
                    HttpContext.Current = null;
                }
            }
            return value;
        }

        /// <summary>
        /// With no condition, no checkout is done; otherwise ctx.Check evaluates the condition on
        /// every run.
        /// </summary>
        private bool RequiresCheckout(SetupContext ctx) {
            if (this.ForceCheckout == null) {
                return false;
            } else {
                return ctx.Check(this.ForceCheckout);
            }
        }
        #endregion
    }
}
