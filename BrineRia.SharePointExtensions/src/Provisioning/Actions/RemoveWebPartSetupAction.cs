/*
 * Deletes the first web part on the page that matches the Title, Type, List and Zone filters of
 * FindWebPartSetupAction; if nothing matches, the result is Ignored rather than an error. The
 * static DeleteWebPart helper is shared with WebPartSetupAction, whose Delete flag routes to it.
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
    /// Remove web part action
    /// </summary>
    [SetupAction("WebPart-Remove")]
    public sealed class RemoveWebPartSetupAction : FindWebPartSetupAction {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(RemoveWebPartSetupAction));

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RemoveWebPartSetupAction()
            : base("WebPart-Remove") {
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
		protected override SetupActionResult ExecuteInternal(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart wp) {
            // A missing part is not a failure, so running the action again after a deletion ends
            // as Ignored.
            if (wp == null) {
                ctx.Log.Debug(String.Format("Web part '{0} ({1})' not found", Title, Type));
				return SetupActionResult.Create(SetupResultLevel.Ignored);
			}
			DeleteWebPart(ctx, wpm, wp);
            return SetupActionResult.Create(true, String.Format("Web part '{0} ({1})' has been deleted.", Title, Type));
        }

        internal static void DeleteWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart wp) {
            SPFile file = ctx.GetSubobject<SPFile>();
            // The page URL only feeds log and error text; it is empty when the context holds no
            // SPFile.
            String pageUrl = file != null ? file.Url : String.Empty;
            ctx.Log.Debug(String.Format("Deleting the web part '{0} ('{1}')' from page '{2}'", wp.Title, wp.GetType(), pageUrl));
            try {
                // Any failure from the manager is rethrown as a SetupException that carries title,
                // type and page URL, with the original as the inner exception.
                wpm.DeleteWebPart(wp);
            } catch (Exception ex) {
                throw new SetupException(String.Format("Cannot delete webpart '{0} ('{1}')' from page '{2}'", wp.Title, wp.GetType(), pageUrl), ex);
            }
        }

        #endregion
    }
}
