using System;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint.WebPartPages;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

using BrineRia.Common.Logging;

using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Action for existing web part
    /// </summary>
    [SetupAction("ExistingWebPart")]
    public sealed class ExistingWebPartSetupAction : FindWebPartSetupAction {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ExistingWebPartSetupAction));

        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ExistingWebPartSetupAction()
            : base("ExistingWebPart") {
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
			// Unlike the WebPart action, this action never creates a missing part. When the
			// filters match nothing, it reports Ignored and no subactions run.
			if (wp == null) {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
			}
			// Subactions run only against a part already on the page. Their errors are handled
			// inside RunForWebPart.
			return this.RunForWebPart(ctx, wp);
		}

		#endregion
	}
}
