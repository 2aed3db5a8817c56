/*
 * Makes the first web part that matches the FindWebPartSetupAction filters visible by clearing its
 * Hidden flag and saving it through the page's web part manager. If nothing matches, the result is
 * Ignored. A part that is already visible is still saved and reported as changed.
 */
using System;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using BrineRia.Common.Logging;

using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Show web part action
    /// </summary>
    [SetupAction("WebPart-Show")]
    public sealed class ShowWebPartSetupAction : FindWebPartSetupAction
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ShowWebPartSetupAction));

        #region Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ShowWebPartSetupAction()
            : base("WebPart-Show")
        {
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Executes the internal.
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <param name="wpm">The web part manager.</param>
        /// <param name="wp">The wp.</param>
        /// <returns></returns>
        protected override SetupActionResult ExecuteInternal(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart wp)
        {
            // Filters that match nothing do not fail the action; it ends as Ignored.
            if (wp == null)
            {
                ctx.Log.Debug(String.Format("Web part '{0} ({1})' not found", Title, Type));
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            SPFile file = ctx.GetSubobject<SPFile>();
            // Empty when the context holds no SPFile; the URL is only used in messages.
            String pageUrl = file != null ? file.Url : String.Empty;
            ctx.Log.Debug(String.Format("Showing the web part '{0} ('{1}')' from page '{2}'", wp.Title, wp.GetType(), pageUrl));
            try
            {
                wp.Hidden = false;
                // SaveChanges writes the changed property back to the page; setting Hidden alone
                // changes only the in-memory part.
                wpm.SaveChanges(wp);
            }
            catch (Exception ex)
            {
                // Any exception from setting or saving becomes a SetupException, with the original
                // as the inner exception.
                throw new SetupException(String.Format("Cannot delete webpart '{0} ('{1}')' from page '{2}'", wp.Title, wp.GetType(), pageUrl), ex);
            }
            return SetupActionResult.Create(true, String.Format("Web part '{0} ({1})' has been deleted.", Title, Type));
        }
        #endregion
    }
}
