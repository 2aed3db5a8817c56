/*
 * Visits the sites whose URLs are stored in a column of a SharePoint list. DoSync opens the site
 * at Url into m_listSite and m_listWeb and finds ListName there. It then takes either the single
 * item IndexId or the items of a view, and SyncItem passes each item's UrlColumn value to
 * ProcessSiteUrl. DoEstimate repeats the same setup only to count items. Once the list is found,
 * both methods dispose the list site and web in a finally block; if the list lookup fails, they
 * dispose them directly.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Visitors
{
	internal sealed class SiteIndexSiteVisitor : BaseSiteVisitor {
		
		private static ILog s_log = LogFactory.GetLogger(typeof(SiteIndexSiteVisitor));

#region Member Variables
		private string m_sharepointSite;
		private string m_listName;
        private string m_viewName;
		private string m_urlColumn;
        /// <summary>
        /// A positive value selects one list item by ID; zero or less means the whole view.
        /// </summary>
        private int m_indexId;

		/// <summary>
		/// Opened by InitIndexWeb and released by DisposeIndexWeb; DoSync, DoEstimate and the
		/// ListWeb property share them within one run.
		/// </summary>
		private SPSite m_listSite;
		private SPWeb m_listWeb;
#endregion

#region Construction
		internal SiteIndexSiteVisitor() : base() {
		}

		internal SiteIndexSiteVisitor(IndexSiteVisitorOptions options) : base(options) {
			if (options != null) {
				this.Url = options.Url;
				this.ListName = options.ListName;
				this.ViewName = options.ViewName;
				this.UrlColumn = options.Column;
                this.IndexId = options.IndexId;
			}
		}
#endregion

#region Properties
		public string Url { 
			get { return m_sharepointSite; }
			set { m_sharepointSite = value; }
		}

		public string ListName {
			get { return m_listName; }
			set { m_listName = value; }
		}

        public string ViewName {
            get { return m_viewName; }
            set { m_viewName = value; }
        }

		public string UrlColumn {
			get {
				return m_urlColumn;
			}
			set { m_urlColumn = value; }
		}

        public int IndexId {
            get { return m_indexId; }
            set { m_indexId = value; }
        }

		protected override string Name {
			get {
				try {
					return string.Format("list_{0}", this.ListName);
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
			if (string.IsNullOrEmpty(this.ListName))
				throw new Exception("List name is not set");
			if (s_log.IsInfoEnabled)
				s_log.Info(string.Format("Beginning Sync for List {0} at site {1}.", ListName, Url));
			try {
				this.InitIndexWeb();
			} catch (Exception ex) {
				string msg = string.Format("Getting siteindex site {0} failed.", this.Url);
				if (s_log.IsErrorEnabled)
					s_log.Error(msg, ex);
				throw new Exception(msg, ex);
			}
			// Test if we can get list
			SPList list = null;
			try
			{
				list = GetIndexList();
			}
			catch (Exception ex)
			{
				// The message reads m_listWeb.Url before DisposeIndexWeb closes the web.
				string msg = string.Format("Getting list {0} at {1} failed.", this.ListName, m_listWeb.Url);
				this.DisposeIndexWeb();
				if (s_log.IsErrorEnabled)
					s_log.Error(msg, ex);
				throw new Exception(msg, ex);
			}

			try {
			// IndexId mode processes one item. A failure in GetItemById propagates, and the
			// finally block still disposes the web.
			if (this.IndexId > 0) {
				status.EstimatedObjects = 1;
				SPListItem indexItem = list.GetItemById(this.IndexId);
				SyncItem(indexItem, status);
				return;
			}

			string viewName = this.ViewName;
			// A null ViewName becomes ".", which GetDataItems maps to the list's default view; an
			// empty ViewName instead gives a plain query with no view.
			if (viewName == null)
				viewName = ".";
			string query = null;
			// Only the Modified column and the URL column are requested.
			string viewFields = string.Format("<FieldRef Name='Modified'/><FieldRef Name='{0}'/>", this.UrlColumn);
            SPListItemCollection items = GetDataItems(list, viewName, query, -1, viewFields);

            if (items == null || items.Count == 0)
            {
                if (s_log.IsWarnEnabled)
                    s_log.Warn(string.Format("No list items found in list {0} at {1}", this.ListName, this.Url));
                return;
            }
			status.EstimatedObjects = items.Count;
			// SyncItem rethrows on failure, so one bad item ends the loop and the run once the
			// finally block has disposed the list web.
			foreach(SPListItem item in items){
				SyncItem(item, status);
			}
			} finally {
				this.DisposeIndexWeb();
			}
		}

        protected override void DoEstimate(VisitorStatus status) {
            if (string.IsNullOrEmpty(this.Url))
                throw new Exception("Sharepoint site url is not set");
            if (string.IsNullOrEmpty(this.ListName))
                throw new Exception("List name is not set");
            try {
                this.InitIndexWeb();
            } catch (Exception ex) {
                string msg = string.Format("Getting siteindex site {0} failed.", this.Url);
                if (s_log.IsErrorEnabled)
                    s_log.Error(msg, ex);
                throw new Exception(msg, ex);
            }
            // Test if we can get list
            SPList list = null;
            try {
                list = GetIndexList();
            } catch (Exception ex) {
                string msg = string.Format("Getting list {0} at {1} failed.", this.ListName, m_listWeb.Url);
                this.DisposeIndexWeb();
                if (s_log.IsErrorEnabled)
                    s_log.Error(msg, ex);
                throw new Exception(msg, ex);
            }
            try {
            if (this.IndexId > 0) {
                status.EstimatedObjects = 1;
                return;
            }
            string viewName = this.ViewName;
            if (viewName == null)
                viewName = ".";
            string query = null;
            string viewFields = string.Format("<FieldRef Name='Modified'/><FieldRef Name='{0}'/>", this.UrlColumn);
            SPListItemCollection items = GetDataItems(list, viewName, query, -1, viewFields);
            if (items == null || items.Count == 0) {
                return;
            }
            status.EstimatedObjects = items.Count;
            } finally {
                this.DisposeIndexWeb();
            }
        }

		/// <summary>
		/// Builds an SPQuery from a view choice and runs it, with recursive scope so that items
		/// inside folders are included. A positive maxRows sets RowLimit (50 gives 50), a negative
		/// one sets 100000, and zero leaves RowLimit as the constructed query has it. Any failure,
		/// including an unknown view name, surfaces as ApplicationException "Exception querying
		/// items".
		/// </summary>
		internal static SPListItemCollection GetDataItems(SPList list, string viewName, string queryString, int maxRows, string viewFields) {
			SPListItemCollection items = null;
			try {
				SPQuery query;
				if (string.IsNullOrEmpty(viewName)) {
					query = new SPQuery();
				} else if (viewName == ".") {
					query = new SPQuery(list.DefaultView);
				} else {
					SPView view = list.Views[viewName];
					if (view == null)
						throw new ApplicationException(string.Format("View not found", list.Title, viewName));
					query = new SPQuery(view);
					// Mandatory columns are not added for named views, so the requested view
					// fields decide what comes back.
					query.IncludeMandatoryColumns = false;
				}
				query.ViewAttributes = "Scope='Recursive'";
				if (!string.IsNullOrEmpty(viewFields))
					query.ViewFields = viewFields;
				if (queryString != null && queryString.Length > 0)
					query.Query = queryString;
				if (maxRows > 0)
					query.RowLimit = (uint)maxRows;
				else if (maxRows < 0)
					query.RowLimit = 100000;
				items = list.GetItems(query);
			} catch (Exception ex) {
				throw new ApplicationException("Exception querying items", ex);
			}
			return items;
		}
#endregion

#region Helper Methods
		private void SyncItem(SPListItem item, VisitorStatus status){
			try{
				string siteUrl = (string)item[UrlColumn];
				if (string.IsNullOrEmpty(siteUrl)) {
					if (s_log.IsWarnEnabled)
						s_log.Warn(string.Format("Url column of item {0} is empty.", item.ID));
					return;
				}
				int idx = siteUrl.IndexOf(", ");
				if (idx > 0)
					siteUrl = siteUrl.Substring(0, idx);
				ProcessSiteUrl(siteUrl, status);
			}catch(Exception ex){
				string msg = string.Format("Syncing users for item id '{0}' failed.", item.ID);
				if (s_log.IsErrorEnabled)
					s_log.Error(msg, ex);
				throw new Exception(msg, ex);
			}
		}
#endregion

#region Private Methods
		private SPList GetIndexList(){
			return this.ListWeb.Lists[this.ListName];
		}

		private void InitIndexWeb(){
			m_listSite = new SPSite(this.Url);
			m_listWeb = m_listSite.OpenWeb();
		}

		/// <summary>
		/// Opens the site and web on first use if they are not open yet.
		/// </summary>
		private SPWeb ListWeb {
			get {
				if (m_listWeb == null) {
					this.InitIndexWeb();
				}
					
				return m_listWeb;
			}
		}

		/// <summary>
		/// Disposes the web, then the site; the fields still hold their references afterwards.
		/// </summary>
		private void DisposeIndexWeb(){
			if(m_listWeb!=null)
				m_listWeb.Dispose();
			if(m_listSite!=null)
				m_listSite.Dispose();
		}
#endregion
	}
}
