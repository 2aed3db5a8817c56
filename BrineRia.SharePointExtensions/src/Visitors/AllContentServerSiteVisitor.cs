/*
 * Walks every site collection in every web application of the SharePoint content service and hands
 * each one to ProcessSite from BaseSiteVisitor. BaseServerSiteVisitor holds an optional
 * case-insensitive URL pattern and the loop over one web application's sites.
 * AllContentServerSiteVisitor supplies the outer loop over web applications, for both syncing and
 * estimating. During a sync, each web application gets its own Started/Finished pair on the shared
 * VisitorStatus, and each enumerated SPSite is disposed after use.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Text.RegularExpressions;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Visitors
{
	internal abstract class BaseServerSiteVisitor : BaseSiteVisitor {
		private static ILog s_log = LogFactory.GetLogger(typeof(BaseServerSiteVisitor));

#region Member Variables
		/// <summary>
		/// Regular expression tested against each site collection's server-relative URL; null or
		/// empty means no filtering.
		/// </summary>
		private string m_pattern;
#endregion

#region Construction
		protected BaseServerSiteVisitor() {
		}

		/// <summary>
		/// With null options the pattern stays null, so every site collection is visited.
		/// </summary>
		protected BaseServerSiteVisitor(AllSiteVisitorOptions options) : base(options) {
			if (options != null) {
				this.m_pattern = options.UrlPattern;
			}
		}
#endregion

#region Properties

		public string UrlPattern {
			get { return m_pattern; }
			set { m_pattern = value; }
		}

#endregion
        /// <summary>
        /// Processes one web application: it sets the estimate to that application's site count,
        /// reports start, filters and processes each site, then reports finish. DoSync calls it
        /// once per web application, so EstimatedObjects is replaced here, not accumulated.
        /// </summary>
        protected void RunForWebApplication(SPWebApplication webapp, VisitorStatus status) {
            if (webapp == null)
                return;
			if (status.Log.IsInfoEnabled)
				status.Log.Info(string.Format("Beginning Sync for WebApplication {0} .", webapp.Name));
			SPSiteCollection sites = webapp.Sites;
			if (sites == null) {
				if (status.Log.IsWarnEnabled)
					status.Log.Warn(string.Format("WebApplication {0} does not return sites.", webapp.Name));
				return;
			}
			status.EstimatedObjects = sites.Count;
			status.Started(string.Format("Start processing {1} sites in web application {0}", webapp.Name, status.EstimatedObjects));

			Regex regUrlPattern = null;
			if (!string.IsNullOrEmpty(this.UrlPattern)) {
				// The regex is built once per web application. IsMatch finds the pattern anywhere
				// in the URL, so "/sites/hr" also matches "/sites/HR-Archive" unless the pattern
				// is anchored with ^ and $.
				regUrlPattern = new Regex(this.UrlPattern, RegexOptions.IgnoreCase);
				if (status.Log.IsDebugEnabled)
					status.Log.Debug(string.Format("Only site collections matching {0} .", UrlPattern));
			}

			foreach (SPSite site in sites) {
				if (site == null) {
					if (status.Log.IsErrorEnabled)
						status.Log.Error(string.Format("Null site in site collection list {0}", webapp.Name));
					continue;
				}
				string siteUrl = null;
				string siteId = null;
				try {
					// ID and URL are read first so the handlers below can name the site that
					// failed.
					siteId = site.ID.ToString();
					siteUrl = site.Url;
					if (regUrlPattern == null || regUrlPattern.IsMatch(site.ServerRelativeUrl))
						ProcessSite(site, status);
				} catch (AbortVisitorException) {
					// An abort still closes the status before it propagates, ending this web
					// application and, in DoSync, all the remaining ones.
					status.Finished();
					throw;
				} catch (VisitorException) {
					// Already handled;
				} catch (UnauthorizedAccessException) {
					if (status.Log.IsWarnEnabled)
						status.Log.Warn(string.Format("No access to site {0} [{1}]", siteUrl, siteId));
				} catch (Exception ex) {
					if (status.Log.IsErrorEnabled)
						status.Log.Error(string.Format("Failed processing site {0} [{1}]", siteUrl, siteId), ex);
				} finally {
					// Each enumerated SPSite is disposed whether it was processed, skipped by the
					// pattern or threw.
					if (site != null)
						site.Dispose();
				}
			}
			status.Finished();
		}

        /// <summary>
        /// Adds rather than assigns, so DoEstimate sums site counts across web applications; for
        /// example, web applications with 12 and 30 sites give 42.
        /// </summary>
        protected void EstimateForWebApplication(SPWebApplication webapp, VisitorStatus status) {
            SPSiteCollection sites = webapp.Sites;
            status.EstimatedObjects += sites.Count;
        }
    }

    internal sealed class AllContentServerSiteVisitor : BaseServerSiteVisitor
    {
		private static ILog s_log = LogFactory.GetLogger(typeof(AllContentServerSiteVisitor));

		internal AllContentServerSiteVisitor() : base(){
		}

		public AllContentServerSiteVisitor(AllSiteVisitorOptions options) : base(options){
		}

        protected override string Name {
			get { return "AllContentServer"; }
		}
#region Overrides
		/// <summary>
		/// Enumerates the web applications of the content service. An abort from
		/// RunForWebApplication stops the loop quietly. Any other exception is logged and also
		/// skips the remaining web applications.
		/// </summary>
		protected override void DoSync(VisitorStatus status) {
			try {
				SPWebService service = SPWebService.ContentService;
				foreach (SPWebApplication webapp in service.WebApplications) {
                    RunForWebApplication(webapp, status);
				}
			} catch (AbortVisitorException) {
				// Processing aborted; skip remaining web applications.
			} catch (Exception ex) {
				if (status.Log.IsErrorEnabled)
					status.Log.Error(string.Format("Processing web applications failed. {0}", ex.Message), ex);
			}
		}
		protected override void DoEstimate(VisitorStatus status) {
			try {
				SPWebService service = SPWebService.ContentService;
				foreach (SPWebApplication webapp in service.WebApplications) {
                    EstimateForWebApplication(webapp, status);
				}
			} catch (Exception ex) {
				if (status.Log.IsErrorEnabled)
					status.Log.Error(string.Format("Processing web applications failed. {0}", ex.Message), ex);
			}
		}
#endregion
	
	}
}
