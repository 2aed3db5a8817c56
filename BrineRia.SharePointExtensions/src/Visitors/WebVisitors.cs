/*
 * Walks the webs of one SharePoint site collection and hands each selected web to a processor,
 * recording progress and update counts in a VisitorStatus. Run in the base visitor logs a header,
 * calls the subclass's DoSync and then logs a summary. DoSync chooses the webs to visit and calls
 * ProcessWeb for each one, and ProcessWeb calls Processor.Process and records how many updates it
 * reports. The AllWebs-based visitors enumerate every web and filter each through DoProcessWeb,
 * while the two unique-permission visitors recurse down from the root web. SequentialWebProcessor
 * chains several processors behind one Process call. Processor must be assigned before Run,
 * because ProcessWeb calls it directly.
 */
using System;
using System.Collections.Generic;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    #region Visitor implementation
    /// <summary>Base visitor for a single SPSite.</summary>
    internal abstract class BaseWebVisitor : IWebVisitor
    {
        /// <summary>
        /// Class-level logger, used here only for the version line in Run; per-run messages go
        /// through the status log built from m_log.
        /// </summary>
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(BaseWebVisitor));
        /// <summary>
        /// The setter is internal, so only code in this assembly can attach a processor.
        /// </summary>
        private IWebProcessor m_processor;
        /// <summary>
        /// Handed to each VisitorStatus that Run creates; every per-run message written through
        /// status.Log depends on it.
        /// </summary>
        private ILog m_log;
        private readonly SPSite m_site;
        /// <summary>
        /// In these classes it only picks the "Incremental" or "Full" label in ProcessWeb's start
        /// message.
        /// </summary>
        private Boolean m_incremental;
        /// <summary>
        /// In these classes it only triggers the test-mode warning in Run; nothing here skips
        /// processing when it is set.
        /// </summary>
        private Boolean m_whatIf;

        protected BaseWebVisitor(SPSite site)
        {
            m_site = site;
        }

        /// <summary>Site collection to visit.</summary>
        protected SPSite Site
        {
            get { return m_site; }
        }

        /// <summary>Object to process sites.</summary>
        public IWebProcessor Processor
        {
            get { return m_processor; }
            internal set { m_processor = value; }
        }

        public ILog Log
        {
            get { return m_log; }
            set { m_log = value; }
        }

        public Boolean Incremental
        {
            get { return m_incremental; }
            set { m_incremental = value; }
        }

        public Boolean WhatIf
        {
            get { return m_whatIf; }
            set { m_whatIf = value; }
        }

        /// <summary>Run processor against user target.</summary>
        public VisitorStatus Run()
        {
            // Start time for the total processing time in the summary.
            DateTime tstart = DateTime.Now;

            if (s_log.IsInfoEnabled)
            {
                s_log.Info(String.Format("Running Web Visitor '{0}'", AppUtils.GetFullVersion()));
            }

            // A new status is made on each call, so counts from an earlier Run do not carry over.
            VisitorStatus status = new VisitorStatus(m_log);
            if (WhatIf && status.Log.IsWarnEnabled)
            {
                status.Log.Warn(String.Format("*** TEST MODE (no updates!) ***"));
            }

            // Exceptions leaving DoSync are not caught here, so if it throws, Run logs no summary
            // and returns no status.
            DoSync(status);

            DateTime tend = DateTime.Now;

            if (status.Log.IsInfoEnabled)
            {
                status.Log.Info(String.Format("===SUMMARY==="));
                // The format indices are out of order: {1} is processed, {0} is estimated. With 40
                // processed out of 50 estimated, this prints "40 sites (... of 50)".
                status.Log.Info(String.Format("{1} sites ({2}% of {0}), {3} updated ({4}%)", status.EstimatedObjects, status.ProcessedObjects, status.SuccessRate, status.UpdatedSites, status.UpdateRate));
                status.Log.Info(String.Format("'{0}' user updates", status.UpdatedItems));
                status.Log.Info(String.Format("Total Processing Time {0:F2}s", (tend - tstart).TotalSeconds));
            }
            
            return status;
        }

        /// <summary>Process a single SPWeb.</summary>
        protected void ProcessWeb(SPWeb web, VisitorStatus status)
        {
            DateTime tstart = DateTime.Now;
            try
            {
                if (status.Log.IsInfoEnabled)
                {
                    status.Log.Info(String.Format("{0}=== start site '{1}' ({2})", Environment.NewLine, web.Url, Incremental ? "Incremental" : "Full"));
                }
                // The web is counted as processed before the processor runs, so a web whose
                // processor throws still counts as processed but not as updated.
                status.IncrementProcessedSite(web.Url);

                // If Processor is null, the NullReferenceException is caught below and wrapped
                // like any other failure.
                int updates = this.Processor.Process(web);

                status.AddUpdatedSite(updates);
            }
            catch (Exception ex)
            {
                if (status.Log.IsErrorEnabled)
                {
                    // After logging, the error is wrapped with the web URL and rethrown, so the
                    // caller's catch decides whether to go on; the timing log below runs only on
                    // success.
                    status.Log.Error(String.Format("Failed to process site {0}. {1}", web.Url, ex.Message), ex);
                }
                //The visitor will continue to the next SPSite
                throw new Exception(String.Format("Failed to process site {0}", web.Url), ex);
            }

            DateTime tend = DateTime.Now;
            if (status.Log.IsInfoEnabled)
            {
                status.Log.Info(String.Format("Processing time : {0:F2}s", (tend - tstart).TotalSeconds));
            }
        }

        /// <summary>
        /// Subclasses set status.EstimatedObjects, choose the webs and call ProcessWeb for each
        /// selected one.
        /// </summary>
        protected abstract void DoSync(VisitorStatus status);
    }
    #endregion

    #region AllSites
    /// <summary>
    /// Enumerates every web in the collection and asks DoProcessWeb whether to process each.
    /// </summary>
    internal abstract class BaseAllWebVisitor : BaseWebVisitor
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(BaseAllWebVisitor));

        protected BaseAllWebVisitor(SPSite site)
            : base(site)
        {
        }

        /// <summary>
        /// With null options, Incremental and WhatIf keep their default of false.
        /// </summary>
        protected BaseAllWebVisitor(SPSite site, VisitorOptions options)
            : base(site)
        {
            if (options != null)
            {
                this.Incremental = options.Incremental;
                this.WhatIf = options.WhatIf;
            }
        }

        protected override void DoSync(VisitorStatus status)
        {
            SPSite site = this.Site;
            // AllWebs yields every web in the collection, the root included, and each is a new
            // SPWeb that the loop below disposes.
            SPWebCollection sites = site.AllWebs;
            // The estimate counts every web, including those DoProcessWeb later skips, so the
            // processed count can be lower than the estimate.
            status.EstimatedObjects = sites.Count;

            if (status.Log.IsInfoEnabled)
            {
                status.Log.Info(String.Format("=== site '{0}' ===", site.Url));
            }

            // Each web's failure is logged and swallowed in the catch, so one bad web does not
            // stop the remaining ones.
            foreach (SPWeb web in sites)
            {
                try
                {
                    if (DoProcessWeb(web))
                    {
                        if (status.Log.IsInfoEnabled)
                        {
                            status.Log.Info(String.Format("--- start web '{0}' ---", web.Url));
                        }
                        ProcessWeb(web, status);
                    }
                    else if (status.Log.IsDebugEnabled)
                    {
                        status.Log.Debug(String.Format("--- web '{0}' ignored ---", web.Url));
                    }
                }
                catch (Exception ex)
                {
                    if (status.Log.IsErrorEnabled)
                    {
                        status.Log.Error(String.Format("Error in processing web '{0}'", web.Url), ex);
                    }
                }
                finally
                {
                    // Runs whether the web was processed, skipped or failed.
                    web.Dispose();
                }
            }
        }

        /// <summary>
        /// Filter hook for subclasses; returning false skips the web, which is then only logged at
        /// debug level.
        /// </summary>
        protected virtual Boolean DoProcessWeb(SPWeb web)
        {
            return true;
        }
    }

    /// <summary>
    /// Applies no filter: every web in AllWebs goes to ProcessWeb.
    /// </summary>
    internal sealed class AllWebsWebVisitor : BaseAllWebVisitor
    {
        public AllWebsWebVisitor(SPSite site)
            : base(site)
        { }
        
        public AllWebsWebVisitor(SPSite site, VisitorOptions options)
            : base(site, options)
        { }
    }
    #endregion

    #region Templated web sites
    internal sealed class TemplateWebVisitor : BaseAllWebVisitor
    {
        /// <summary>
        /// Zero disables the template filter.
        /// </summary>
        private Int32 templateId = 0;
        
        public Int32 WebTemplateId
        {
            get { return templateId; }
            set { templateId = value; }
        }

        public TemplateWebVisitor(SPSite site)
            : base(site)
        { }

        public TemplateWebVisitor(SPSite site, VisitorOptions options)
            : base(site, options)
        { }

        protected override Boolean DoProcessWeb(SPWeb web)
        {
            // With WebTemplateId 1, a web built on template 2 is skipped and a web on template 1
            // goes through; with WebTemplateId 0, every web passes.
            if (WebTemplateId != 0 && web.WebTemplateId != WebTemplateId)
            {
                return false;
            }

            return base.DoProcessWeb(web);
        }
    }

    internal sealed class PredicateWebVisitor : BaseAllWebVisitor
    {
        /// <summary>
        /// Null means no filter: every web passes.
        /// </summary>
        private Predicate<SPWeb> predicate;

        public Predicate<SPWeb> Predicate
        {
            get { return predicate; }
            set { predicate = value; }
        }

        public PredicateWebVisitor(SPSite site)
            : base(site)
        { }

        public PredicateWebVisitor(SPSite site, VisitorOptions options)
            : base(site, options)
        { }

        protected override Boolean DoProcessWeb(SPWeb web)
        {
            // A web is skipped only when a predicate is set and returns false for it.
            if (Predicate != null && (! Predicate( web)) )
            {
                return false;
            }

            return base.DoProcessWeb(web);
        }
    }
    #endregion

    #region SequentialWebProcessor
    /// <summary>IWebProcessor object to call multiple processor sequentially.</summary>
    public sealed class SequentialWebProcessor : IWebProcessor, IDisposable
    {
        /// <summary>
        /// Processors run in the order they were added.
        /// </summary>
        private readonly List<IWebProcessor> processors;
        /// <summary>
        /// When false, a failing processor is logged and the next one still runs.
        /// </summary>
        private Boolean haltOnError = false;
        /// <summary>
        /// When true, each processor gets its own SPSite and SPWeb opened from the web's URL
        /// instead of the instance passed in.
        /// </summary>
        private Boolean reopenWeb = false;
        private ILog log;

        public SequentialWebProcessor()
        {
            this.processors = new List<IWebProcessor>();
        }

        public SequentialWebProcessor(ILog log)
            : this()
        {
            this.log = log;
        }

        public Boolean HaltOnError
        {
            get { return this.haltOnError; }
            set { this.haltOnError = value; }
        }

        public Boolean ReopenWeb
        {
            get { return this.reopenWeb; }
            set { this.reopenWeb = value; }
        }


        public void Add(IWebProcessor processor)
        {
            this.processors.Add(processor);
        }

        public void AddRange(IEnumerable<IWebProcessor> collection)
        {
            this.processors.AddRange(collection);
        }

        /// <summary>Run every processor on the web.</summary>
        /// <param name="web">Web to process.</param>
        /// <returns>Number of updates.</returns>
        public int Process(SPWeb web)
        {
            Int32 updates = 0;
            // The URL is captured once; it is used to reopen the web and in error messages.
            String url = web.Url;
            SPWeb executionWeb;
            SPSite executionSite;
            foreach (IWebProcessor processor in this.processors)
            {
                // Reset on each pass so a processor never receives the web opened for the one
                // before it.
                executionWeb = web;
                executionSite = null;
                if (this.reopenWeb)
                {
                    // These objects are created here and disposed in the finally block; the
                    // caller's web is never disposed by this method.
                    executionSite = new SPSite(url);
                    executionWeb = executionSite.OpenWeb();
                }

                try
                {
                    // Totals are summed across processors: returns of 2 and 3 give 5. A processor
                    // that throws adds nothing.
                    updates += processor.Process(executionWeb);
                }
                catch (Exception ex)
                {
                    if (this.log != null && this.log.IsErrorEnabled)
                    {
                        this.log.Error(String.Format("Failed to process web {0}", url), ex);
                    }

                    if (this.haltOnError)
                    {
                        // Rethrow keeps the original stack trace; the finally block still disposes
                        // the reopened objects, and the remaining processors do not run.
                        throw;
                    }
                }
                finally
                {
                    if (this.reopenWeb)
                    {
                        if (executionWeb != null)
                        { executionWeb.Dispose(); }

                        if (executionSite != null)
                        { executionSite.Dispose(); }
                    }
                }
            }
            return updates;
        }

        /// <summary>
        /// Disposes only the processors that implement IDisposable; the list itself is left as it
        /// is.
        /// </summary>
        public void Dispose()
        {
            if (this.processors != null)
            {
                foreach (IWebProcessor processor in this.processors)
                {
                    if (processor is IDisposable)
                    {
                        ((IDisposable)processor).Dispose();
                    }
                }
            }
        }
    }
    #endregion

    #region UniquePermsWebVisitor
    /// <summary>IWebVisitor object to process those SPWeb with unique role assignments.</summary>
    internal sealed class UniquePermsWebVisitor : BaseWebVisitor
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(UniquePermsWebVisitor));

        public UniquePermsWebVisitor(SPSite site)
            : base(site)
        { }

        protected override void DoSync(VisitorStatus status)
        {
            SPSite site = this.Site;
            // The estimate counts every web in the collection, although only webs with unique
            // assignments are processed.
            status.EstimatedObjects = site.AllWebs.Count;

            if (s_log.IsInfoEnabled)
            {
                s_log.Info(String.Format("Start processing site '{0}'", site.Url));
            }
            status.Log.Info(String.Format("=== site '{0}' ===", site.Url));

            // RootWeb belongs to the SPSite and is not disposed here, unlike the child webs below.
            ProcessRecursive(site.RootWeb, status);


            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(String.Format("site '{0}' finished", site.Url));
            }
            status.Log.Debug(String.Format("    finished {0}", site.Url));
        }

        /// <summary>
        /// Parent first, then children; the children are visited whether or not the parent was
        /// processed.
        /// </summary>
        private void ProcessRecursive(SPWeb parentWeb, VisitorStatus status)
        {
            if (parentWeb.HasUniqueRoleAssignments)
            {
                ProcessWeb(parentWeb, status);
            }
            else
            {
                status.Log.Info(String.Format("   --- ignoring web with inherited permissions ---", parentWeb.Url));
            }

            // Webs yields a new SPWeb for each child, and the finally block disposes it only after
            // its whole subtree is done.
            foreach (SPWeb web in parentWeb.Webs)
            {
                try
                {
                    if (status.Log.IsInfoEnabled)
                    {
                        status.Log.Info(String.Format("--- start web '{0}' ---", web.Url));
                    }
                    ProcessRecursive(web, status);
                }
                catch (Exception ex)
                {
                    // Failures anywhere in a child's subtree, including ProcessWeb's rethrow, stop
                    // here so sibling webs still run. A failure on the root web is not caught here
                    // and leaves DoSync.
                    if (s_log.IsErrorEnabled)
                    {
                        s_log.Error(String.Format("Error in processing web '{0}'", web.Url), ex);
                    }
                    status.Log.Error(String.Format("Unexpected error: {0}", ex.Message), ex);
                }
                finally
                {
                    web.Dispose();
                }
            }
        }
    }
    #endregion

    #region UniqueRolesWebVisitor
    /// <summary>IWebVisitor object to process those SPWeb with unique role definitions.</summary>
    internal sealed class UniqueRolesWebVisitor : BaseWebVisitor
    {
        /// <summary>
        /// Same traversal as UniquePermsWebVisitor, but the test is HasUniqueRoleDefinitions
        /// instead of role assignments.
        /// </summary>
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(UniqueRolesWebVisitor));

        public UniqueRolesWebVisitor(SPSite site)
            : base(site)
        { }

        protected override void DoSync(VisitorStatus status)
        {
            SPSite site = this.Site;
            // The estimate counts every web, including those without unique role definitions.
            status.EstimatedObjects = site.AllWebs.Count;

            if (s_log.IsInfoEnabled)
            {
                s_log.Info(String.Format("Start processing site '{0}'", site.Url));
            }
            status.Log.Info(String.Format("=== site '{0}' ===", site.Url));

            // Starts at the root web, which belongs to the site and is not disposed here.
            ProcessRecursive(site.RootWeb, status);


            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(String.Format("site '{0}' finished", site.Url));
            }
            status.Log.Debug(String.Format("    finished {0}", site.Url));
        }

        /// <summary>
        /// Processes the parent web when it has its own role definitions, then recurses into each
        /// child.
        /// </summary>
        private void ProcessRecursive(SPWeb parentWeb, VisitorStatus status)
        {
            if (parentWeb.HasUniqueRoleDefinitions)
            {
                ProcessWeb(parentWeb, status);
            }
            else
            {
                status.Log.Info(String.Format("   --- ignoring web with inherited permissions ---", parentWeb.Url));
            }

            // Each child SPWeb is disposed in the finally block once its subtree finishes.
            foreach (SPWeb web in parentWeb.Webs)
            {
                try
                {
                    if (status.Log.IsInfoEnabled)
                    {
                        status.Log.Info(String.Format("--- start web '{0}' ---", web.Url));
                    }
                    ProcessRecursive(web, status);
                }
                catch (Exception ex)
                {
                    // Errors from a child's subtree are logged to both logs and swallowed, so the
                    // remaining siblings are still visited.
                    if (s_log.IsErrorEnabled)
                    {
                        s_log.Error(String.Format("Error in processing web '{0}'", web.Url), ex);
                    }
                    status.Log.Error(String.Format("Unexpected error: {0}", ex.Message), ex);
                }
                finally
                {
                    web.Dispose();
                }
            }
        }
    }
	#endregion
}
