// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A unit of work for a work item timer job, kept in a content database.
    /// </summary>
    public sealed partial class SPWorkItem
    {
        internal SPWorkItem(Guid id, DateTime deliveryDate, Guid workItemType, Guid siteId, Guid webId, Guid parentId, int itemId, Guid itemGuid, Guid batchId, int userId, byte[] binaryPayload, string textPayload, Guid processingId)
        {
            Id = id;
            DeliveryDate = deliveryDate;
            WorkItemType = workItemType;
            SiteId = siteId;
            WebId = webId;
            ParentId = parentId;
            ItemId = itemId;
            ItemGuid = itemGuid;
            BatchId = batchId;
            UserId = userId;
            BinaryPayload = binaryPayload;
            TextPayload = textPayload;
            ProcessingId = processingId;
        }

        public Guid Id { get; private set; }

        public DateTime DeliveryDate { get; private set; }

        public Guid WorkItemType { get; private set; }

        public Guid SiteId { get; private set; }

        public Guid WebId { get; private set; }

        public Guid ParentId { get; private set; }

        public int ItemId { get; private set; }

        public Guid ItemGuid { get; private set; }

        public Guid BatchId { get; private set; }

        public int UserId { get; private set; }

        public byte[] BinaryPayload { get; private set; }

        public string TextPayload { get; private set; }

        public Guid ProcessingId { get; private set; }
    }

    /// <summary>
    /// Work items handed to a work item job.
    /// </summary>
    public sealed partial class SPWorkItemCollection : IEnumerable<SPWorkItem>, IDisposable
    {
        private readonly SPContentDatabase m_database;
        private readonly List<SPWorkItem> m_items;

        internal SPWorkItemCollection(SPContentDatabase database, List<SPWorkItem> items)
        {
            m_database = database;
            m_items = items;
        }

        public SPWorkItem this[int index]
        {
            get { return m_items[index]; }
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        /// <summary>
        /// The items of the site and web, from index start, at most count of them.
        /// </summary>
        public SPWorkItemCollection SubCollection(SPSite site, SPWeb web, uint nStart, uint nEnd)
        {
            List<SPWorkItem> items = m_items.FindAll(w => w.SiteId == site.ID && (web == null || w.WebId == web.ID));
            int start = (int)Math.Min(nStart, (uint)items.Count);
            int count = (int)Math.Min(nEnd - nStart, (uint)(items.Count - start));
            return new SPWorkItemCollection(m_database, items.GetRange(start, count));
        }

        /// <summary>
        /// Deletes the work item from this collection and from its content database.
        /// </summary>
        public void DeleteWorkItem(Guid workItemId)
        {
            m_items.RemoveAll(w => w.Id == workItemId);
            m_database.WorkItems.RemoveAll(w => w.Id == workItemId);
        }

        /// <summary>
        /// The number of work items of the type in the content database.
        /// </summary>
        public static int GetWorkItemCount(SPContentDatabase contentDatabase, Guid workItemType)
        {
            return contentDatabase.WorkItems.FindAll(w => w.WorkItemType == workItemType).Count;
        }

        public void Dispose()
        {
        }

        public IEnumerator<SPWorkItem> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
