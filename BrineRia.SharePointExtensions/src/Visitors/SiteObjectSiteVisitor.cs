/*
 * Visits one SPSite supplied by the caller, who keeps ownership: the site is processed here but
 * never disposed.
 */
using System;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Visitors
{
	internal sealed class SiteObjectSiteVisitor : BaseSiteVisitor {

		private static ILog s_log = LogFactory.GetLogger(typeof(SiteObjectSiteVisitor));

#region Member Variables
		private readonly SPSite m_site;
#endregion

#region Construction
		public SiteObjectSiteVisitor(SPSite site)
		{
			this.m_site = site;
		}
#endregion

#region Properties

		protected override string Name {
			get{
				try{
					// The name is "site_" plus the server-relative URL passed through
					// ConvertToSafeName; a null site yields a null name.
					return string.Format("site_{0}", m_site.ServerRelativeUrl.ConvertToSafeName());
				} catch (Exception){
                    return null;
				}
			}
		}
#endregion

#region Methods
		/// <summary>
		/// A null site fails with VisitorException. Otherwise the steps run in order: estimate of
		/// 1, Started, ProcessSite, Finished.
		/// </summary>
		protected override void DoSync(VisitorStatus status) {
			if (m_site == null)
				throw new VisitorException("Missing Sharepoint site.");

			status.EstimatedObjects = 1;
			status.Started();
			ProcessSite(m_site, status);
			status.Finished();
		}
        protected override void DoEstimate(VisitorStatus status) {
            status.EstimatedObjects = 1;
        }
#endregion
	}
}
