/*
 * Visits the site collections stored in one content database of one web application.
 * GetWebApplication resolves the web application from Url, either as an absolute URL or as a name
 * or regex. The database is then found from DbName, either by GUID or by case-insensitive name,
 * and both lookups report failure as VisitorException. DoSync and DoEstimate each resolve the
 * database afresh, then count or process its Sites collection.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Text.RegularExpressions;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Visitors
{
	internal sealed class ContentDbSiteVisitor : BaseSiteVisitor {
		
		private static ILog s_log = LogFactory.GetLogger(typeof(ContentDbSiteVisitor));

#region Member Variables
		private string m_url;

		private string m_dbName;
#endregion

#region Construction

		public ContentDbSiteVisitor(ContentDbSiteVisitorOptions options) : base(options) {
			if (options != null) {
				this.Url = options.Url;
				this.DbName = options.DbName;
			}
		}
#endregion

#region Properties

		public string Url {
			get { return m_url; }
			set { m_url = value; }
		}

		public string DbName {
			get { return m_dbName; }
			set { m_dbName = value; }
		}

		/// <summary>
		/// For example, DbName "Content01" gives "db_Content01"; an empty DbName gives "db_".
		/// </summary>
		protected override string Name {
			get { return string.Format("db_{0}", DbName); }
		}

#endregion

#region Overrides
		protected override void DoSync(VisitorStatus status) {
			SPContentDatabase cntdb = GetContentDatabase();
			int count = cntdb.Sites.Count;
			status.EstimatedObjects = count;
			status.Started(string.Format("Start processing {1} sites in content database {0}", DbName, count));
			foreach (SPSite site in cntdb.Sites) {
				try {
                    ProcessSite(site, status);
				} catch (AbortVisitorException) {
					// An abort ends the loop but is not rethrown; Finished below still runs.
					break;
				} catch (VisitorException) {
					// Already handled;
				} catch (System.UnauthorizedAccessException) {
					if (status.Log.IsWarnEnabled)
						status.Log.Warn(string.Format("No access to site {1} in content database {0}", DbName, site.Url));
				} catch (Exception ex) {
					if (status.Log.IsErrorEnabled)
						status.Log.Error(string.Format("Faild processing site {1} in content database {0}", DbName, site.Url), ex);
				} finally {
					// Each SPSite from the enumeration is disposed after processing, even when
					// processing failed.
					if (site != null)
						site.Dispose();
				}
			}
			status.Finished();
		}

        protected override void DoEstimate(VisitorStatus status)
        {
            SPContentDatabase cntdb = GetContentDatabase();
            status.EstimatedObjects = cntdb.Sites.Count;
        }
#endregion

#region Methods

		/// <summary>
		/// Checks Url and DbName before any SharePoint call, so a missing setting fails with a
		/// VisitorException that names it.
		/// </summary>
		private SPContentDatabase GetContentDatabase() {
			if (string.IsNullOrEmpty(this.Url))
				throw new VisitorException("Sharepoint webapplication url is not set");
			if (string.IsNullOrEmpty(this.DbName))
				throw new VisitorException("Database name is not set");
			SPWebApplication webapp = GetWebApplication(this.Url);
			SPContentDatabase cntdb = null;
			// A DbName accepted by StringUtility.IsGuidSimple is looked up by ID. Any failure is
			// logged and rethrown as VisitorException, with the GUID in braces through the {1:B}
			// format.
			if (StringUtility.IsGuidSimple(DbName)) {
				Guid id = new Guid(DbName);
				try {
					cntdb = webapp.ContentDatabases[id];
				} catch (Exception ex) {
					string msg = string.Format("Getting contentdabase with guid {1:B} in webapplication {0} failed.", webapp.Name, id);
					if (s_log.IsErrorEnabled)
						s_log.Error(msg, ex);
					throw new VisitorException(msg, ex);
				}
			} else {
				// Search by name
				foreach (SPContentDatabase db in webapp.ContentDatabases) {
					// The first database whose name equals DbName, ignoring case, is used. No
					// match leaves cntdb null and raises the error below.
					if (db.Name.Equals(this.DbName, StringComparison.OrdinalIgnoreCase)) {
						cntdb = db;
						break;
					}
				}
				if (cntdb == null) {
					string lastError = string.Format("Getting contentdabase with name {1} in webapplication {0} failed.", webapp.Name, this.DbName);
					if (s_log.IsErrorEnabled)
						s_log.Error(lastError);
					throw new VisitorException(lastError);
				}
			}

			return cntdb;
		}
#endregion

#region Utilities
		/// <summary>
		/// Resolves a web application from an absolute URL through SPWebApplication.Lookup, or
		/// otherwise by name. Any failure, including the not-found VisitorException thrown inside,
		/// is logged and rewrapped in a VisitorException whose message names the input.
		/// </summary>
		internal static SPWebApplication GetWebApplication(string urlOrName) {
			SPWebApplication webapp = null;
			try {
				Uri webAppUri;
				if (Uri.TryCreate(urlOrName, UriKind.Absolute, out webAppUri)) {
					webapp = SPWebApplication.Lookup(webAppUri);
					if (webapp == null)
						throw new VisitorException(string.Format("Webapplication {0} not found", webAppUri.AbsoluteUri));
				} else {
					Regex regexWebApplicationName = null;
					// Only names containing * or + are treated as regular expressions. For
					// example, "Intranet.*" picks the first web application whose name contains
					// "Intranet", while "Intranet" alone needs an exact case-insensitive match. An
					// invalid pattern is logged and falls back to exact matching.
					if (urlOrName.Contains("*") || urlOrName.Contains("+")) {
						try {
							regexWebApplicationName = new Regex(urlOrName, RegexOptions.IgnoreCase);
						} catch (Exception rex) {
							if (s_log.IsWarnEnabled)
								s_log.Warn(string.Format("Web Application Name {0} is not a valid regex", urlOrName), rex);
						}
					}
					foreach (SPWebApplication wa in SPWebService.ContentService.WebApplications) {
						if (regexWebApplicationName != null) {
							if (!regexWebApplicationName.IsMatch(wa.Name))
								continue;
							webapp = wa;
							break;
						} else if (wa.Name.Equals(urlOrName, StringComparison.OrdinalIgnoreCase)) {
							webapp = wa;
							break;
						}
					}
					if (webapp == null)
						throw new VisitorException(string.Format("Webapplication with name '{0}' not found", urlOrName));
				}
			} catch (Exception ex) {
				string msg = string.Format("Getting webapplicaion for {0} failed.", urlOrName);
				if (s_log.IsErrorEnabled)
					s_log.Error(msg, ex);
				throw new VisitorException(msg, ex);
			}
			return webapp;
		}
#endregion
	}
}
