// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// An item of a list. Values set on it are kept by Update(); a new item joins the list on its first Update().
    /// </summary>
    public sealed partial class SPListItem
    {
        private readonly SPList m_list;
        private readonly Hashtable m_changes = new Hashtable(StringComparer.Ordinal);
        private Hashtable m_row;

        internal SPListItem(SPList list, Hashtable row)
        {
            m_list = list;
            m_row = row;
        }

        public SPList ParentList
        {
            get { return m_list; }
        }

        /// <summary>
        /// The item's id; 0 until a new item is kept by Update().
        /// </summary>
        public int ID
        {
            get { return m_row == null ? 0 : (int)m_row["ID"]; }
        }

        public string Title
        {
            get { return this["Title"] as string; }
        }

        /// <summary>
        /// The value of the field with the id; throws ArgumentException when the list has no such field.
        /// </summary>
        public object this[Guid fieldId]
        {
            get { return GetValue(m_list.Fields[fieldId].InternalName); }
            set { m_changes[m_list.Fields[fieldId].InternalName] = value; }
        }

        /// <summary>
        /// The value of the field with the internal name or title; throws ArgumentException when the list has no such field.
        /// </summary>
        public object this[string fieldName]
        {
            get { return GetValue(FindField(fieldName).InternalName); }
            set { m_changes[FindField(fieldName).InternalName] = value; }
        }

        /// <summary>
        /// Keeps the values set on the item; a new item gets its id and creation time and joins the list.
        /// </summary>
        public void Update()
        {
            DateTime now = DateTime.Now;
            if (m_row == null)
            {
                m_row = new Hashtable(StringComparer.Ordinal);
                m_row["ID"] = m_list.NextItemId();
                m_row["Created"] = now;
                m_list.AddRow(m_row);
            }
            foreach (DictionaryEntry change in m_changes)
            {
                m_row[change.Key] = change.Value;
            }
            m_row["Modified"] = now;
            m_changes.Clear();
        }

        private object GetValue(string internalName)
        {
            if (m_changes.ContainsKey(internalName))
            {
                return m_changes[internalName];
            }
            return m_row == null ? null : m_row[internalName];
        }

        private SPField FindField(string fieldName)
        {
            foreach (SPField field in m_list.Fields)
            {
                if (field.InternalName == fieldName)
                {
                    return field;
                }
            }
            return m_list.Fields[fieldName];
        }
    }

    /// <summary>
    /// The items of a list as they were read.
    /// </summary>
    public sealed partial class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList m_list;
        private readonly List<SPListItem> m_items = new List<SPListItem>();

        internal SPListItemCollection(SPList list, IEnumerable<Hashtable> rows)
        {
            m_list = list;
            foreach (Hashtable row in rows)
            {
                m_items.Add(new SPListItem(list, row));
            }
        }

        /// <summary>
        /// A new item of the list; it is kept when its Update() is called.
        /// </summary>
        public SPListItem Add()
        {
            return new SPListItem(m_list, null);
        }

        public SPListItem this[int index]
        {
            get { return m_items[index]; }
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
