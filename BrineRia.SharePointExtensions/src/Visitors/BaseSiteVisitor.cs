/*
 * Shared run, estimate and per-site logic for site visitors. Run raises Start, creates a fresh
 * VisitorStatus, calls the subclass's DoSync, logs a summary and raises Stop. Estimate calls
 * DoEstimate on a separate status, so counts can be read without processing anything. Subclasses
 * reach sites directly through ProcessSite or by URL through ProcessSiteUrl, which opens and
 * disposes the SPSite and can first check that its URL matches the one requested. ProcessSite
 * reports every failure as VisitorException, which BaseAllSiteVisitor catches to move on to the
 * next site.
 */
using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    ///Abstract base class for visitors.
    /// </summary>
    internal abstract class BaseSiteVisitor : ISiteVisitor
    {
        
        protected abstract string Name { get; }
        
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(BaseSiteVisitor));

        public event EventHandler Start;
        public event EventHandler Stop;

        private ISiteProcessor m_processor;
        private bool m_incremental;
        private bool m_whatIf;

        //default. Setting TimeSpan.MInValue causes overriding in properties
        private TimeSpan m_incUpdateTimeSpan = TimeSpan.MinValue;

        protected BaseSiteVisitor()
        {
        }

        protected BaseSiteVisitor(SiteVisitorOptions options)
        {
            if (options != null)
            {
                m_whatIf = options.WhatIf;
                m_incremental = options.Incremental;
            }
        }

        #region common implementations
        public ISiteProcessor Processor
        {
            get { return m_processor; }
            set { m_processor = value; }
        }

        [Obsolete("Use VisitorStatus.Log", true)]
        public ILog Log
        {
            get { return null; }
        }

        public bool Incremental
        {
            get { return m_incremental; }
            set { m_incremental = value; }
        }

        public bool WhatIf
        {
            get { return m_whatIf; }
            set { m_whatIf = value; }
        }

        public TimeSpan IncrementalTimeSpan
        {
            get
            {
                if (m_incUpdateTimeSpan == TimeSpan.MinValue)
                    m_incUpdateTimeSpan = TimeSpan.FromDays(1);
                return m_incUpdateTimeSpan;
            }
            set { m_incUpdateTimeSpan = value; }
        }
        #endregion

        #region abstract class implementations

        /// <summary>
        /// Synchronization Implementation
        /// </summary>
        /// <param name="status"></param>
        protected abstract void DoSync(VisitorStatus status);

        protected abstract void DoEstimate(VisitorStatus status);
        #endregion

        #region Run
        private VisitorStatus RunInternal()
        {
            DateTime jobStartTime = DateTime.Now;
            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("Running Site Visitor '{0}'", BrineRia.Common.Utils.AppUtils.GetFullVersion(typeof(BaseSiteVisitor))));

            // Unlike the item visitor, this status is created without a log from options.
            VisitorStatus status = new VisitorStatus();
            
            if (WhatIf && status.Log.IsWarnEnabled)
                status.Log.Warn(string.Format("*** TEST MODE (no updates!) ***"));

            // Start fires before DoSync. Stop fires only after DoSync returns, so an exception
            // from DoSync propagates without Stop being raised.
            if (Start != null) Start(this, new EventArgs());

            DoSync(status);

            DateTime endTime = DateTime.Now;
            if (status.Log.IsInfoEnabled)
            {
                status.Log.Info(string.Format("===SUMMARY==="));
                status.Log.Info(string.Format("{1} sites ({2}% of {0}), {3} updated ({4}%)", status.EstimatedObjects,
                    status.ProcessedObjects, status.SuccessRate, status.UpdatedSites, status.UpdateRate));

                status.Log.Info(string.Format("'{0}' user updates", status.UpdatedItems));
                status.Log.Info(string.Format("Total Processing Time {0:F2}s", (endTime - jobStartTime).TotalSeconds));
            }

            if (Stop != null) Stop(this, new EventArgs());
            
            return status;
        }

        #endregion

        
        //this is a workaround for a missing interface notification.
        //replace with interface call later. (see Directory Management in 2010)
        internal const string incrementtimespan = "IncrementTimeSpan";

        /// <summary>
        /// Estimation uses its own VisitorStatus and raises neither event. It writes no summary.
        /// </summary>
        private VisitorStatus EstimateInternal()
        {
            VisitorStatus status = new VisitorStatus();
            DoEstimate(status);
            return status;
        }

        #region Process SPSite

        protected void ProcessSiteUrl(string url, VisitorStatus status)
        {
           // This overload processes whatever site the URL opens, with no URL check.
           ProcessSiteUrl(url, status, false, false);
        }

        /// <summary>
        /// With verify, the URL of the opened site is compared to the requested one through
        /// VerifyUrl. allowSubwebs decides whether a URL below that site is also accepted.
        /// </summary>
        protected void ProcessSiteUrl(string url, VisitorStatus status, bool verify, bool allowSubwebs)
        {
            SPSite site = null;
            try
            {
               site = new SPSite(url);

               //matching fix url with trailing slash: SPWebApplication.Sites[url] may return different url than specified (e.g. no trailing slash)
               if (verify && !VerifyUrl(site, url, allowSubwebs))
               {
                  if(status.Log.IsWarnEnabled)
                     status.Log.Warn(string.Format("Site Url {0} does not match {1}, skipped.", site.Url, url));
                  return; //ignore site (this can happens when .Sites is called before)
               }
               
               ProcessSite(site, status);
            }
            catch (Exception ex)
            {
                // Every exception ends here, including the VisitorException thrown by ProcessSite,
                // so ProcessSiteUrl never reports a failure to its caller. Only the message is
                // logged, not the stack.
                if (status.Log.IsErrorEnabled)
                    status.Log.Error(string.Format("Getting site {0} failed. Exception: {1}", url, ex.Message));
            }
            finally
            {
                // Disposed here because this method opened the site. ProcessSite leaves disposal
                // to whoever passed the site in.
                if (site != null) site.Dispose();
            }
        }

        /// <summary>
        /// Process a single site
        /// </summary>
        /// <param name="site"></param>
        /// <param name="status"></param>
        protected void ProcessSite(SPSite site, VisitorStatus status)
        {
            DateTime startTime = DateTime.Now;

            SPWeb web = null;
            try
            {
                if (status.Log.IsInfoEnabled)
                    status.Log.Info(string.Format("=== start site '{0}' ({1})", site.Url, Incremental ? "Incremental" : "Full"));

                // The site is counted before the processor runs, so failed sites are included in
                // the processed count.
                status.IncrementProcessedSite(site.Url);

                if (web != null)
                {
                    DateTime lastJobRun = GetLastJobRun(web);
                    if (status.Log.IsInfoEnabled)
                        status.Log.Info(string.Format("Last Sync run at {0:d}.", lastJobRun));
                }

                // Processor must be set before Run. The number it returns is recorded for this
                // site through AddUpdatedSite.
                int updatedUsers = Processor.Process(site);

                status.AddUpdatedSite(updatedUsers);

                //update last update property on site
                if (!WhatIf && web != null) UpdateLastUpdateProperty(web);
            }
            catch (VisitorException)
            {
               // An existing VisitorException is rethrown as it is, not wrapped a second time.
               throw;
            }
            catch (UnauthorizedAccessException)
            {
               if (status.Log.IsWarnEnabled)
                  status.Log.Warn(string.Format("No access to site {0}", site.Url));
               // Access denial is logged as a warning and rethrown as VisitorException without an
               // inner exception.
               throw new VisitorException(string.Format("No access to site {0}", site.Url));
            }
            catch (Exception ex)
            {
                if (status.Log.IsErrorEnabled)
                    status.Log.Error(string.Format("Failed to process site {0}. {1}", site.Url, ex.Message), ex);
                // Any other failure is logged with its stack and wrapped, so the caller sees a
                // VisitorException and the timing line is skipped.
                throw new VisitorException(string.Format("Failed to process site {0}", site.Url), ex);
            }
            finally
            {
                if (web != null) web.Dispose();
            }

            DateTime endTime = DateTime.Now;

            if (status.Log.IsInfoEnabled)
                status.Log.Info(string.Format("Processing time : {0:F2}s", (endTime - startTime).TotalSeconds));
        }
        #endregion

        

        protected static bool VerifyUrl(SPSite site, string siteUrl, bool allowSubwebs)
        {
            bool reply = true;
            //ensure trailing / on url's default_url is different from site url if no trailing slash
            string itemUrl = Common.Utils.UrlUtility.FixTrailingSlash(site.Url);
            if (allowSubwebs)
            {
                if (!Common.Utils.UrlUtility.FixTrailingSlash(siteUrl)
                    .StartsWith(itemUrl, StringComparison.OrdinalIgnoreCase))
                {
                    if (s_log.IsWarnEnabled)
                        s_log.Warn(string.Format(
                            "Ignoring site or web {1} due to url mismatch: {0}", itemUrl, siteUrl));
                    reply = false;
                }
            }
            else
            {
                if (!itemUrl.Equals(
                    Common.Utils.UrlUtility.FixTrailingSlash(siteUrl), StringComparison.OrdinalIgnoreCase))
                {
                    if (s_log.IsWarnEnabled)
                        s_log.Warn(string.Format(
                            "Ignoring site {1} due to url mismatch: {0}", itemUrl, siteUrl));
                    reply = false;
                }
            }
            return reply;
        }

        private DateTime GetLastJobRun(SPWeb web)
        {
            return DateTime.MinValue;
        }

        private void UpdateLastUpdateProperty(SPWeb web)
        {
        }

	    string ISiteVisitor.Name
        {
	        get { return Name; }
        }

	    VisitorStatus ISiteVisitor.Run()
        {
	        return RunInternal();
        }

	    VisitorStatus ISiteVisitor.Estimate()
        {
            return EstimateInternal();
	    }
    }
}
