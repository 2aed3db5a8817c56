/*
 * Moves a web part found by FindWebPartSetupAction to the zone and position given by ToZone and
 * ToZoneIndex, then saves it through the web part manager. A null web part gives an Ignored
 * result. A failure while moving or saving is rethrown as a SetupException naming the part, the
 * target zone and the page URL.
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
    /// Webpart Move setup action
    /// </summary>
    [SetupAction("WebPart-Move")]
    public sealed class MoveWebPartSetupAction : FindWebPartSetupAction
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(MoveWebPartSetupAction));

        public MoveWebPartSetupAction()
            : base("WebPart-Move")
        {
        }

        /// <summary>
        /// Web part zone
        /// </summary>
        public string ToZone { get; set; }
        /// <summary>
        /// web part position in zone
        /// </summary>
        public int ToZoneIndex { get; set; }

        /// <summary>
        /// Execute action
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="wpm"></param>
        /// <param name="wp"></param>
        /// <returns></returns>
        protected override SetupActionResult ExecuteInternal(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart wp)
        {
            // A null wp means no web part matched, and this is reported as Ignored rather than as
            // an error.
            if (wp == null)
            {
                ctx.Log.Debug(string.Format("Web part '{0} ({1})' not found", Title, Type));
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

	        var file = ctx.GetSubobject<SPFile>();
            var url = file != null ? file.Url : String.Empty;
            // ToZone and ToZoneIndex are passed to MoveWebPart unchecked. ToZoneIndex is 0 when
            // never set, so index 0 is requested.
            var zone = this.ToZone;
            var pos = this.ToZoneIndex;

            ctx.Log.Debug(string.Format("Move the web part '{0} ('{1}')' on page '{2}' to zone {3}, position: {4}",
                wp.Title, wp.GetType(), url,
                zone, pos));

            try
            {
                // MoveWebPart changes the zone and index, and SaveChanges is called after it to
                // persist the part.
                wpm.MoveWebPart(wp, zone, pos);
                wpm.SaveChanges(wp);
            }
            catch (Exception ex)
            {
                throw new SetupException(string.Format("Cannot move webpart '{0} ('{1}')' to {3} in  page '{2}'",
                    wp.Title, wp.GetType(), url, zone), ex);
            }

            return SetupActionResult.Create(true, String.Format("Web part '{0} ({1})' has been moved.", Title, Type));
        }
    }
}
