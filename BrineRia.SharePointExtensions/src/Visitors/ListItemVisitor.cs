/*
 * Item visitor that reads the items of one named list, optionally through a view, query and scope,
 * and passes each item to ProcessItem. It is created from an SPList, using the list's parent web,
 * or from a web plus options. DoSync looks up the list by name on that web at run time. A failure
 * on one item is logged, and the loop moves on to the next item.
 */
using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    internal sealed class ListItemVisitor : BaseItemVisitor
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(ListItemVisitor));

        private ListItemVisitorOptions m_options;

        #region Constructors
        internal ListItemVisitor(SPList list, ListItemVisitorOptions options)
            : this(list.ParentWeb, options ?? new ListItemVisitorOptions())
        {
            // A ListName given in the options wins; the list title fills in only when none was
            // given.
            if (Options.ListName == null) Options.ListName = list.Title;
        }

        internal ListItemVisitor(SPWeb web, ListItemVisitorOptions options)
            : base(web, options)
        {
            // With null options m_options stays null, and DoSync returns at once without touching
            // the web.
            if (options != null) m_options = options;
        }

        private ListItemVisitorOptions Options
        {
            get { return m_options; }
        }
        #endregion

        protected override string Name
        {
            get
            {
                // GetFileNameWithoutExtension drops any folder and extension, so ListName
                // "Lists/Tasks.aspx" gives "list_Tasks".
                return string.Format("list_{0}", System.IO.Path.GetFileNameWithoutExtension(this.Options.ListName));
            }
        }

        protected override void DoSync(VisitorStatus status)
        {
            if (m_options == null) return;

            if (s_log.IsDebugEnabled)
                s_log.Debug(string.Format("Beginning Sync for items in lists '{0}'." , Options.ListName));

            SPList list = SharePointUtility.GetList(Web, Options.ListName);
            SPListItemCollection items = null;
            try
            {
                // A failed read is logged and rethrown as VisitorException, which stops this
                // visitor before any item is processed.
                items = DataUtility.GetItems(list, Options.ViewName, Options.Query, Options.Scope, UInt32.MaxValue);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Reading items form list {0} failed.", Options.ListName);
                if (s_log.IsErrorEnabled) s_log.Error(msg, ex);
                throw new VisitorException(msg, ex);
            }
            
            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("Read {0} items from list '{1}'.", items.Count, list.Title));

            // The estimate is the number of items actually read, and it is set before the loop
            // starts.
            status.EstimatedObjects = items.Count;
            foreach (SPListItem item in items)
            {
                try
                {
                    // ProcessItem already logs and wraps its failures. Catching here keeps one bad
                    // item from ending the loop.
                    ProcessItem(item, status);
                }
                catch (Exception ex)
                {
                    if (s_log.IsErrorEnabled)
                    {
                        s_log.Error(string.Format("Processing item {0} failed. Exception: {1}", item.ID, ex.Message));
                    }
                }
            }
        }
    }
}
