// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// An item of a list. Values set on it are kept by Update(); a new item joins the list on its first Update().
    /// </summary>
    public sealed partial class SPListItem : SPItem
    {
        private readonly SPList m_list;
        private readonly Hashtable m_changes = new Hashtable(StringComparer.Ordinal);
        private Hashtable m_row;
        private SPFolder m_newInFolder;
        private Hashtable m_properties;
        private string m_newFolderName;

        internal SPListItem(SPList list, Hashtable row)
        {
            m_list = list;
            m_row = row;
        }

        /// <summary>
        /// A new item to be kept in the folder; with a folder name, a new folder.
        /// </summary>
        internal SPListItem(SPList list, Hashtable row, SPFolder folder, string newFolderName)
        {
            m_list = list;
            m_row = row;
            m_newInFolder = folder;
            m_newFolderName = newFolderName;
        }

        public SPList ParentList
        {
            get { return m_list; }
        }

        /// <summary>
        /// The item's id; 0 until a new item is kept by Update().
        /// </summary>
        public override int ID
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
        public override object this[Guid fieldId]
        {
            get { return GetValue(m_list.Fields[fieldId].InternalName); }
            set { m_changes[m_list.Fields[fieldId].InternalName] = value; }
        }

        /// <summary>
        /// The value of the field at the index in the list's fields.
        /// </summary>
        public object this[int index]
        {
            get { return GetValue(m_list.Fields[index].InternalName); }
            set { m_changes[m_list.Fields[index].InternalName] = value; }
        }

        /// <summary>
        /// The value of the field with the internal name or title; throws ArgumentException when the list has no such field.
        /// </summary>
        public override object this[string fieldName]
        {
            get { return GetValue(FindField(fieldName).InternalName); }
            set { m_changes[FindField(fieldName).InternalName] = value; }
        }

        /// <summary>
        /// Keeps the values set on the item; a new item gets its id and creation time and joins the list.
        /// </summary>
        public override void Update()
        {
            bool added = m_row == null;
            ApplyContentTypeChange();
            FireItemEvent(added ? SPEventReceiverType.ItemAdding : SPEventReceiverType.ItemUpdating);
            DateTime now = DateTime.Now;
            if (m_row == null && m_newFolderName != null)
            {
                m_row = m_newInFolder.AddSubFolder(m_newFolderName).Row;
            }
            if (m_row == null)
            {
                m_row = new Hashtable(StringComparer.Ordinal);
                m_row["ID"] = m_list.NextItemId();
                m_row["UniqueId"] = Guid.NewGuid();
                m_row["Created"] = now;
                m_row["FSObjType"] = (int)SPFileSystemObjectType.File;
                SPFolder folder = m_newInFolder ?? m_list.RootFolder;
                SPList.SetFileRef(m_row, folder.ServerRelativeUrl + "/" + m_row["ID"] + "_.000");
                if (!m_changes.ContainsKey("ContentTypeId"))
                {
                    foreach (SPContentType contentType in m_list.ContentTypes)
                    {
                        m_row["ContentTypeId"] = contentType.Id.ToString();
                        m_row["ContentType"] = contentType.Name;
                        break;
                    }
                }
                SPUser user = m_list.ParentWeb.CurrentUser;
                if (user != null)
                {
                    m_row["Author"] = user.ID + ";#" + user.Name;
                }
                m_list.AddRow(m_row);
                KeptSecurityState();
            }
            SPUser editor = m_list.ParentWeb.CurrentUser;
            if (editor != null)
            {
                m_row["Editor"] = editor.ID + ";#" + editor.Name;
            }
            foreach (DictionaryEntry change in m_changes)
            {
                m_row[change.Key] = change.Value;
            }
            m_row["Modified"] = now;
            m_changes.Clear();
            FireItemEvent(added ? SPEventReceiverType.ItemAdded : SPEventReceiverType.ItemUpdated);
        }

        /// <summary>
        /// Keeps the changes like Update (the stand-in keeps no versions, so the flag changes nothing).
        /// </summary>
        public override void SystemUpdate(bool incrementListItemVersion)
        {
            Update();
        }

        public void SystemUpdate()
        {
            Update();
        }

        public void UpdateOverwriteVersion()
        {
            Update();
        }

        /// <summary>
        /// Removes the item (and its file or folder) from the list.
        /// </summary>
        public override void Delete()
        {
            if (m_row == null)
            {
                return;
            }
            FireItemEvent(SPEventReceiverType.ItemDeleting);
            int type = m_row["FSObjType"] == null ? 0 : Convert.ToInt32(m_row["FSObjType"]);
            if (type == (int)SPFileSystemObjectType.Folder)
            {
                Folder.Delete();
            }
            else if (m_list.IsLibrary && File != null)
            {
                File.Delete();
            }
            else
            {
                m_list.RemoveRow(m_row);
            }
            FireItemEvent(SPEventReceiverType.ItemDeleted);
        }

        /// <summary>
        /// The properties of the item's file (or folder); an own table for a list item.
        /// </summary>
        public Hashtable Properties
        {
            get
            {
                SPFile file = File;
                if (file != null)
                {
                    return file.Properties;
                }
                SPFolder folder = Folder;
                if (folder != null)
                {
                    return folder.Properties;
                }
                if (m_properties == null)
                {
                    m_properties = new Hashtable();
                }
                return m_properties;
            }
        }

        public Guid UniqueId
        {
            get { return m_row == null || m_row["UniqueId"] == null ? Guid.Empty : (Guid)m_row["UniqueId"]; }
        }

        public SPWeb Web
        {
            get { return m_list.ParentWeb; }
        }

        public override SPFieldCollection Fields
        {
            get { return m_list.Fields; }
        }

        public SPFileSystemObjectType FileSystemObjectType
        {
            get { return m_row == null || m_row["FSObjType"] == null ? SPFileSystemObjectType.File : (SPFileSystemObjectType)Convert.ToInt32(m_row["FSObjType"]); }
        }

        /// <summary>
        /// The file of a library item; null for a folder or a list item.
        /// </summary>
        public SPFile File
        {
            get
            {
                if (!m_list.IsLibrary || FileSystemObjectType != SPFileSystemObjectType.File || m_row == null)
                {
                    return null;
                }
                SPFile file = m_list.ParentWeb.GetFile((string)m_row["FileRef"]);
                return file.Exists ? file : null;
            }
        }

        /// <summary>
        /// The folder of a folder item; null otherwise.
        /// </summary>
        public SPFolder Folder
        {
            get
            {
                if (FileSystemObjectType != SPFileSystemObjectType.Folder || m_row == null)
                {
                    return null;
                }
                return m_list.ParentWeb.GetFolder((string)m_row["FileRef"]);
            }
        }

        /// <summary>
        /// The file or folder name (FileLeafRef).
        /// </summary>
        public string Name
        {
            get { return GetRowValue("FileLeafRef") as string; }
        }

        /// <summary>
        /// The title, or for a library item the file name without extension.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string title = Title;
                if (!string.IsNullOrEmpty(title))
                {
                    return title;
                }
                string name = Name ?? "";
                int dot = name.LastIndexOf('.');
                return dot > 0 ? name.Substring(0, dot) : name;
            }
        }

        /// <summary>
        /// Web-relative URL of the item (its file, folder or "ID_.000").
        /// </summary>
        public string Url
        {
            get
            {
                string fileRef = GetRowValue("FileRef") as string ?? "";
                string web = m_list.ParentWeb.ServerRelativeUrl.TrimEnd('/');
                return fileRef.StartsWith(web + "/", StringComparison.OrdinalIgnoreCase) ? fileRef.Substring(web.Length + 1) : fileRef.TrimStart('/');
            }
        }

        public SPContentTypeId ContentTypeId
        {
            get
            {
                object id = GetRowValue("ContentTypeId");
                return id == null ? (m_row == null ? DefaultContentTypeId : SPContentTypeId.Empty) : new SPContentTypeId(id.ToString());
            }
        }

        /// <summary>
        /// The list content type of the item.
        /// </summary>
        public SPContentType ContentType
        {
            get
            {
                SPContentTypeId id = ContentTypeId;
                return id == SPContentTypeId.Empty ? null : m_list.ContentTypes[id];
            }
        }

        public SPAttachmentCollection Attachments
        {
            get { return new SPAttachmentCollection(this); }
        }

        public SPModerationInformation ModerationInformation
        {
            get { return m_list.EnableModeration ? new SPModerationInformation(this) : null; }
        }

        /// <summary>
        /// The item as a z:row element with ows_ attributes, as SharePoint writes it.
        /// </summary>
        public string Xml
        {
            get
            {
                System.Text.StringBuilder xml = new System.Text.StringBuilder("<z:row xmlns:z='#RowsetSchema'");
                if (m_row != null)
                {
                    foreach (DictionaryEntry value in m_row)
                    {
                        if (value.Value != null)
                        {
                            xml.Append(" ows_").Append(value.Key).Append("='").Append(System.Security.SecurityElement.Escape(Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture))).Append("'");
                        }
                    }
                }
                return xml.Append(" />").ToString();
            }
        }

        internal object GetRowValue(string internalName)
        {
            return GetValue(internalName);
        }

        internal void SetRowValue(string internalName, object value)
        {
            if (m_row != null)
            {
                m_row[internalName] = value;
            }
        }

        internal Hashtable Row
        {
            get { return m_row; }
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
            return m_list.Fields.GetField(fieldName);
        }
    }

    /// <summary>
    /// The items of a list as they were read.
    /// </summary>
    public sealed partial class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList m_list;
        private readonly List<SPListItem> m_items = new List<SPListItem>();
        private SPListItemCollectionPosition m_position;

        internal SPListItemCollection(SPList list, IEnumerable<Hashtable> rows, SPListItemCollectionPosition position)
            : this(list, rows)
        {
            m_position = position;
        }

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

        /// <summary>
        /// A new item in the folder; the stand-in keeps files and folders through SPFolder, so the type only names what is made.
        /// </summary>
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType)
        {
            return m_list.AddItem(folderUrl, underlyingObjectType, null);
        }

        public SPListItem this[int index]
        {
            get { return m_items[index]; }
        }

        /// <summary>
        /// Where the next page starts; null on the last page.
        /// </summary>
        public SPListItemCollectionPosition ListItemCollectionPosition
        {
            get { return m_position; }
        }

        public SPList List
        {
            get { return m_list; }
        }

        /// <summary>
        /// The items as a table with one column per field (internal names) that any item has a value for.
        /// </summary>
        public System.Data.DataTable GetDataTable()
        {
            System.Data.DataTable table = new System.Data.DataTable();
            if (m_items.Count == 0)
            {
                return null;
            }
            foreach (SPListItem item in m_items)
            {
                foreach (DictionaryEntry value in item.Row)
                {
                    if (!table.Columns.Contains((string)value.Key))
                    {
                        table.Columns.Add((string)value.Key, typeof(object));
                    }
                }
            }
            foreach (SPListItem item in m_items)
            {
                System.Data.DataRow row = table.NewRow();
                foreach (DictionaryEntry value in item.Row)
                {
                    row[(string)value.Key] = value.Value ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        public void Delete(int index)
        {
            m_items[index].Delete();
            m_items.RemoveAt(index);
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
