/*
 * Hides a web part found by FindWebPartSetupAction by setting its Hidden flag and saving it
 * through the web part manager, so the part stays on the page. A null web part gives an Ignored
 * result, and any failure while saving is rethrown as a SetupException that carries the page URL.
 */
using System;
using System.Web.UI.WebControls.WebParts;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Webpart Hide setup action
    /// </summary>
    [SetupAction("WebPart-Hide")]
    public sealed class HideWebPartSetupAction : FindWebPartSetupAction
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HideWebPartSetupAction));

        public HideWebPartSetupAction()
            : base("WebPart-Hide")
        {
        }

        /// <summary>
        /// Execute action
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="wpm"></param>
        /// <param name="wp"></param>
        /// <returns></returns>
        protected override SetupActionResult ExecuteInternal(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart wp)
        {
            // A null wp means no web part matched the search, which is reported as Ignored, not as
            // an error.
            if (wp == null)
            {
                ctx.Log.Debug(string.Format("Web part '{0} ({1})' not found", Title, Type));
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            var file = ctx.GetSubobject<SPFile>();
            // The page URL is used only in log and error messages. It is empty when the context
            // holds no SPFile.
            var url = file != null ? file.Url : String.Empty;

            ctx.Log.Debug(string.Format("Hiding the web part '{0} ('{1}')' from page '{2}'",
                wp.Title, wp.GetType(), url));

            // Exceptions from setting Hidden or from saving are wrapped, with the original error
            // kept as the inner exception.
            try
            {
                wp.Hidden = true;
                wpm.SaveChanges(wp);
            }
            catch (Exception ex)
            {
                throw new SetupException(string.Format("Cannot delete webpart '{0} ('{1}')' from page '{2}'",
                    wp.Title, wp.GetType(), url), ex);
            }

            return SetupActionResult.Create(true, String.Format("Web part '{0} ({1})' has been deleted.", Title, Type));
        }
    }
}
