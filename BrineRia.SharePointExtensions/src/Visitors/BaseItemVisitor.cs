/*
 * Shared run logic for item visitors: it resolves the SPWeb to work on, creates the VisitorStatus,
 * calls the subclass's DoSync and logs a summary. A visitor is built either around an existing
 * SPWeb, which it leaves open, or around WebUrl alone. In the second case RunInternal opens an
 * SPSite and its web itself and disposes both afterwards. Subclasses pass each item to
 * ProcessItem, which calls the assigned IItemProcessor and adds the result to the status. The
 * options supply WhatIf, Incremental and the log handed to the status.
 */
using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    ///Abstract base class for visitors.
    /// </summary>
    internal abstract class BaseItemVisitor : IItemVisitor
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(BaseItemVisitor));

        private SPWeb web;
        private string webUrl;
        private IItemProcessor m_processor;
        private ILog m_log;
        private bool m_incremental;
        private bool m_whatIf;
        /// <summary>
        /// TimeSpan.MinValue marks "not set"; the IncrementalTimeSpan getter replaces it with one
        /// day on first read.
        /// </summary>
        private TimeSpan m_incUpdateTimeSpan = TimeSpan.MinValue;

        /// <summary>
        /// protects access to SPWeb after instantiation
        /// </summary>
        protected SPWeb Web
        {
            get { return web; }
        }

        internal string WebUrl
        {
            get {  return webUrl; }
            set { webUrl = value; }
        }

        /// <summary>
        /// Name of the visitor (required by interface)
        /// </summary>
        protected abstract string Name { get; }

        /// <summary>
        /// Synchronization Implementation
        /// </summary>
        /// <param name="status"></param>
        protected abstract void DoSync(VisitorStatus status);

        #region Constructors
        
        /// <summary>
        /// This overload leaves WebUrl unset. If web is null, WebUrl must be assigned before Run,
        /// or RunInternal fails.
        /// </summary>
        protected BaseItemVisitor(SPWeb web)
        {
            this.web = web;
        }

        protected BaseItemVisitor(SPWeb web, ItemVisitorOptions options)
        {
            this.web = web;
            // A null web leaves WebUrl for the caller to set, as ItemVisitorFactory.CreateFromArgs
            // does.
            if (this.web != null) webUrl = web.Url;
            if (options != null)
            {
                m_whatIf = options.WhatIf;
                m_incremental = options.Incremental;
                m_log = options.Log as ILog;
            }
        }

        #endregion

        #region Properties

        public IItemProcessor Processor
        {
            get { return m_processor; }
            set { m_processor = value; }
        }

        public ILog Log
        {
            get { return m_log; }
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

        #region Run
        private VisitorStatus RunInternal()
        {
            DateTime jobStartTime = DateTime.Now;
            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("Running Item Visitor '{0}'", BrineRia.Common.Utils.AppUtils.GetFullVersion()));

            // The status gets the log taken from the options. The summary and per-item messages
            // are written through status.Log.
            VisitorStatus status = new VisitorStatus(m_log);
            if (WhatIf && status.Log.IsWarnEnabled)
                status.Log.Warn(string.Format("*** TEST MODE (no updates!) ***"));
            
            SPSite site = null;
            try
            {
                if (web == null)
                {
                    // With neither a web nor a URL, the run fails with VisitorException before
                    // DoSync is called.
                    if (string.IsNullOrEmpty(webUrl))
                        throw new VisitorException("No web or Web Url defined.");
                    site = new SPSite(webUrl);
                    web = site.OpenWeb();
                }

                DoSync(status);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Only a web opened here is disposed, and only when this method created the
                // SPSite. A web passed to the constructor belongs to the caller.
                if (site != null)
                {
                    if (web != null) web.Dispose();
                    site.Dispose();
                }
            }
            DateTime endTime = DateTime.Now;
            if (status.Log.IsInfoEnabled)
            {
                status.Log.Info(string.Format("===SUMMARY==="));
                // The placeholders are out of order: {1} is the processed count and {0} the
                // estimate. For 40 processed of 50 estimated, the line starts "40 sites (" and
                // ends the first part with "% of 50)".
                status.Log.Info(string.Format("{1} sites ({2}% of {0}), {3} updated ({4}%)", status.EstimatedObjects,
                    status.ProcessedObjects, status.SuccessRate, status.UpdatedSites, status.UpdateRate));

                status.Log.Info(string.Format("'{0}' user updates", status.UpdatedItems));
                status.Log.Info(string.Format("Total Processing Time {0:F2}s", (endTime - jobStartTime).TotalSeconds));
            }
            return status;
        }
        #endregion

        #region Process SPListItem

        /// <summary>
        /// Process a single item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="status"></param>
        protected void ProcessItem(SPListItem item, VisitorStatus status)
        {
            DateTime startTime = DateTime.Now;

            try
            {
                if (status.Log.IsInfoEnabled)
                    status.Log.Info(string.Format("=== start item '{0}' ({1})", item.ID, Incremental ? "Incremental" : "Full"));

                // The item is counted as processed before the processor runs, so an item that
                // fails still raises the processed count.
                status.IncrementProcessedSite();

                // Processor must have been assigned, which every factory method in
                // ItemVisitorFactory does. Its return value is added to the status as this item's
                // update count.
                int updatedItems = Processor.Process(item);

                status.AddUpdatedSite(updatedItems);
            }
            catch (Exception ex)
            {
                if (status.Log.IsErrorEnabled)
                    status.Log.Error(string.Format("Failed to process item {0}. {1}" , item.ID, ex.Message), ex);

                // Every failure is logged and rethrown as a VisitorException that wraps the
                // original. The timing line below is therefore written only for items that
                // succeeded.
                throw new VisitorException(string.Format("Failed to process item {0}", item.ID), ex);
            }

            DateTime endTime = DateTime.Now;

            if (status.Log.IsInfoEnabled)
                status.Log.Info(string.Format("Processing time : {0:F2}s", (endTime - startTime).TotalSeconds));
        }
        #endregion

        
        private DateTime GetLastJobRun(SPWeb web)
        {
            return DateTime.MinValue;
        }

        private void UpdateLastUpdateProperty(SPWeb web)
        {
        }

        #region IItemVisitor members
        string IItemVisitor.Name
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        VisitorStatus IItemVisitor.Run()
        {
            return RunInternal();
        }
        #endregion
    }
}
