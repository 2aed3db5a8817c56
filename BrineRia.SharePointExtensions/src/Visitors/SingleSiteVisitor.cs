/*
 * Visits exactly one site given by URL. Opening, URL verification and processing are delegated to
 * ProcessSiteUrl from BaseSiteVisitor, with the VerifyUrl and AllowSubwebs settings.
 */
using System;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Visitors
{
	/// <summary>
	/// Visits a SharePoint site.
	/// </summary>
	internal sealed class SingleSiteVisitor : BaseSiteVisitor {
		private static ILog s_log = LogFactory.GetLogger(typeof(SingleSiteVisitor));

#region Member Variables

		private string m_sharepointSite;
		/// <summary>
		/// URL verification is on by default.
		/// </summary>
		private bool m_verifyUrl = true;
		private bool m_allowSubwebs;
#endregion

#region Construction
		internal SingleSiteVisitor() : base() {
		}

		internal SingleSiteVisitor(SingleSiteVisitorOptions options) : base(options) {
			if (options != null) {
				this.Url = options.Url;
				this.VerifyUrl = options.VerifyUrl;
				this.AllowSubwebs = options.AllowSubwebs;
			}
		}
#endregion

#region Properties

		public string Url {
			get { return m_sharepointSite; }
			set { m_sharepointSite = value; }
		}

		public bool VerifyUrl {
			get { return m_verifyUrl; }
			set { m_verifyUrl = value; }
		}

		public bool AllowSubwebs {
			get { return m_allowSubwebs; }
			set { m_allowSubwebs = value; }
		}

		protected override string Name {
			get {
				try {
					// The name is "site_" plus the URL path passed through
					// IOUtility.ConvertToSafeName. A null or relative Url makes the Uri
					// constructor throw, so the name becomes null.
					Uri siteUri = new Uri(this.m_sharepointSite);
					return string.Format("site_{0}", IOUtility.ConvertToSafeName(siteUri.AbsolutePath));
				} catch (Exception) {
					return null;
				}
			}
		}
#endregion
		
#region Methods
		protected override void DoSync(VisitorStatus status) {
			if (string.IsNullOrEmpty(this.Url))
				throw new Exception("Sharepoint site url is not set");

			// The estimate is fixed at one site. An unset Url fails above, before any SharePoint
			// access.
			status.EstimatedObjects = 1;
			ProcessSiteUrl(Url, status, VerifyUrl, AllowSubwebs);
		}
        protected override void DoEstimate(VisitorStatus status) {
            status.EstimatedObjects = 1;
        }
#endregion
	}
}
