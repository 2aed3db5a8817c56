/*
 * Reads a text file of site URLs and hands each URL that opens as a SharePoint site collection to
 * the base visitor's ProcessSite. ReadSiteUrls parses the file; DoEstimate only counts its
 * entries, while DoSync also opens, checks and processes each one in file order. When URL checking
 * is on, the URL the site actually resolves to must equal the listed one, or only be its prefix
 * when subwebs are allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Visitors
{
	internal sealed class FileSitesSiteVisitor : BaseSiteVisitor {

		private static ILog s_log = LogFactory.GetLogger(typeof(FileSitesSiteVisitor));

#region Member Variables

		private string m_siteFile;
		private bool m_verifyUrl = true;
		private bool m_allowSubwebs;
		private string m_fileFormat;
#endregion

#region Construction

		internal FileSitesSiteVisitor() : base() {
		}

		internal FileSitesSiteVisitor(FileSiteVisitorOptions options) : base(options) {
			// A null options object keeps the defaults, so URL checking stays on and subwebs stay
			// rejected.
			if (options != null) {
				this.SiteFile = options.FilePath;
				this.VerifyUrl = options.VerifyUrl;
				this.AllowSubwebs = options.AllowSubwebs;
			}
		}
#endregion

#region Properties

		public string SiteFile {
			get { return m_siteFile; }
			set { m_siteFile = value; }
		}

		public bool VerifyUrl {
			get { return m_verifyUrl; }
			set { m_verifyUrl = value; }
		}

		public bool AllowSubwebs {
			get { return m_allowSubwebs; }
			set { m_allowSubwebs = value; }
		}

		public string FileFormat {
			get { return m_fileFormat; }
			set { m_fileFormat = value; }
		}

		protected override string Name {
			// For a SiteFile of "C:\lists\hr.txt" this yields "file_hr".
			get { return string.Format("file_{0}", Path.GetFileNameWithoutExtension(this.SiteFile)); }
		}
#endregion

#region Methods
		protected override void DoSync(VisitorStatus status) {

			// A null or empty path means no work, and status is left unchanged.
			if (string.IsNullOrEmpty(this.SiteFile))
				return;

			if (s_log.IsDebugEnabled)
				s_log.Debug(string.Format("Beginning Sync with sites file '{0}'.", SiteFile));

			// A failed read escapes here, since the call sits outside the per-site try.
			List<string> sites = ReadSiteUrls();
			status.EstimatedObjects = sites.Count;

			foreach (string url in sites) {
				SPSite site = null;
				try {
					site = new SPSite(url);
					bool valid = true;
					if (VerifyUrl) {
						string newUrl = site.Url.FixTrailingSlash();
						if (AllowSubwebs) {
							// A listed URL below the resolved site collection URL still passes, so
							// subweb addresses are accepted.
							if (!url.FixTrailingSlash().StartsWith(newUrl, StringComparison.OrdinalIgnoreCase)) {
								if (s_log.IsWarnEnabled)
									s_log.Warn(string.Format("Ignoring site or web {0} due to url mismatch: {1}", url, newUrl));
								valid = false;
							}
						} else if (!newUrl.Equals(url.FixTrailingSlash(), StringComparison.OrdinalIgnoreCase)) {
							if (s_log.IsWarnEnabled)
								s_log.Warn(string.Format("Ignoring site {0} due to url mismatch: {1}", url, newUrl));
							valid = false;
						}
					}
					if (valid)
						ProcessSite(site, status);
				} catch (AbortVisitorException) {
					// An abort stops the whole run, and finally still disposes the current site.
					break;
				} catch (Exception ex) {
					if (s_log.IsErrorEnabled)
						s_log.Error(string.Format("Processing site {0} failed. Exception: {1}", url, ex.Message));
				} finally {
					if (site != null)
						site.Dispose();
				}
			}
		}
		protected override void DoEstimate(VisitorStatus status) {
			if (string.IsNullOrEmpty(this.SiteFile))
				return;

			List<string> sites = ReadSiteUrls();
			status.EstimatedObjects = sites.Count;
		}
#endregion

#region Methods

		private List<string> ReadSiteUrls() {
			List<string> sites = new List<string>();
			StreamReader rd = null;
			// The full path is resolved up front so that the log and the error message name the
			// absolute file.
			string filename = Path.GetFullPath(this.SiteFile);
			try {
				rd = new StreamReader(this.SiteFile);
				string line = rd.ReadLine();
				while (line != null) {
					line = line.Trim();
					// Lines are trimmed first, so indented "#" comments and whitespace-only lines
					// are skipped as well.
					if (!string.IsNullOrEmpty(line) && !line.StartsWith("#"))
						sites.Add(line);
					line = rd.ReadLine();
				}
			} catch (Exception ex) {
				string msg = string.Format("Reading file with sites {0} failed.", filename);
				if (s_log.IsErrorEnabled)
					s_log.Error(msg, ex);
				// The wrapped exception carries the original as its inner exception.
				throw new Exception(msg, ex);
			} finally {
				if (rd != null)
					rd.Close();
			}
			if (s_log.IsInfoEnabled)
				s_log.Info(string.Format("Read {0} sites from file '{1}'.", sites.Count, filename));
			return sites;
		}
#endregion
	}
}
