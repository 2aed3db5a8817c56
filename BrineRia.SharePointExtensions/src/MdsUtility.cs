/*
 * Helpers that inspect and switch Minimal Download Strategy on SharePoint pages and webs.
 * ForceStandardPageRender and IsRenderingDelta act on a single page. IsEnabled reads the current
 * HttpContext and SPContext. DisableMinimalDownload and ReenableMinimalDownload set
 * SPWeb.EnableMinimalDownload and save it with Update. Each of the two toggles returns true only
 * when it changed and saved the web, so a caller can re-enable only what it disabled.
 */
using System.Linq;
using System.Web;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Static utility class to deal with Minimal Download Strategy.
    /// </summary>
    public sealed class MdsUtility
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(MdsUtility));
        private static readonly System.Guid MdsFeatureId = new System.Guid("87294C72-F260-42f3-A41B-981A2FFCE37A");

        /// <summary>
        /// Forces page rendering in standard mode, instead of delta mode.
        /// </summary>
        /// <param name="page"></param>
        public static void ForceStandardPageRender(System.Web.UI.Page page)
        {
            // Adds at most one PageRenderMode control. If the page already has one, the mode that
            // control sets is left alone.
            if (page.Controls.OfType<PageRenderMode>().Count() == 0)
                page.Controls.Add(new PageRenderMode() { RenderModeType = PageRenderModeType.Standard });
        }

        internal static bool IsRenderingDelta(System.Web.UI.Page page)
        {
            return DeltaPage.IsRenderingDelta(page);
        }

        /// <summary>
        /// Every condition must hold. The null check on ctx comes first, so ctx.Request is never
        /// read when there is no context. Start-page requests, mobile requests and compatibility
        /// levels below 15 give false whatever the web's own flag says.
        /// </summary>
        public static bool IsEnabled(System.Web.HttpContext ctx)
        {
            return
                ctx != null 
                && !DeltaPage.IsStartPage
                && !SPMobileUtility.IsMobilePageRequest(ctx, ctx.Request.Browser)
                && SPUtility.ContextCompatibilityLevel >= 15
                && SPContext.Current != null && SPContext.Current.Web != null
                && SPContext.Current.Web.EnableMinimalDownload;
        }

        public static bool DisableMinimalDownload(SPWeb web)
        {
            // Sites below compatibility level 15 return false. False also comes back when MDS is
            // already off, so true always means this call changed the web.
            if (web.Site.CompatibilityLevel < 15)
                return false;

            if (!web.EnableMinimalDownload)
                return false;

            try
            {
                // Setting the property is only persisted by web.Update(). If either step throws,
                // the failure is only logged as a warning and the method returns false.
                web.EnableMinimalDownload = false;
                web.Update();

                s_log.Info(string.Format("Minimal download is deactivate on web {0}.", web.Url));
                return true;
            }
            catch (System.Exception ex)
            {
                s_log.Warn(string.Format("Minimal download not deactivate on web {0}.", web.Url), ex);
            }
            return false;
        }

        public static bool ReenableMinimalDownload(SPWeb web)
        {
            if (web.Site.CompatibilityLevel < 15)
                return false;
            
            if (web.EnableMinimalDownload)
                return false;

            // Re-enabling is also skipped when the web's Features collection has no entry for
            // MdsFeatureId, so the flag is turned back on only where that feature is present.
            if (web.Features[MdsFeatureId] == null)
            {
                s_log.Info("MDS feature is not enabled, reactivating not required");
                return false;
            }

            try
            {
                web.EnableMinimalDownload = true;
                web.Update();

                s_log.Info(string.Format("Minimal download is reactivate on web {0}.", web.Url));
                return true;
            }
            catch (System.Exception ex)
            {
                s_log.Warn(string.Format("Minimal download not reactivate on web {0}.", web.Url), ex);
            }
            return false;
        }
    }
}
