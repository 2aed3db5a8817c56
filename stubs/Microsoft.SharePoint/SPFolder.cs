// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A folder of a web: the web's root folder, a list's root folder or a folder inside a list.
    /// Folders and files form one tree per web; a folder that is not there has Exists false.
    /// </summary>
    public partial class SPFolder
    {
        private readonly SPWeb m_web;
        private SPFolder m_parent;
        private string m_name;
        private readonly Guid m_uniqueId = Guid.NewGuid();
        private readonly List<SPFolder> m_subFolders = new List<SPFolder>();
        private readonly List<SPFile> m_files = new List<SPFile>();
        private readonly Hashtable m_properties = new Hashtable();
        private readonly bool m_exists;
        private SPList m_list;
        private Hashtable m_row;
        private string m_welcomePage = "";
        private IList<SPContentType> m_uniqueContentTypeOrder;
        private bool m_noItems;

        internal SPFolder(SPWeb web, SPFolder parent, string name, bool exists)
        {
            m_web = web;
            m_parent = parent;
            m_name = name;
            m_exists = exists;
            if (parent != null)
            {
                m_list = parent.m_list;
                m_noItems = parent.m_noItems;
            }
        }

        public string Name
        {
            get { return m_name; }
        }

        public bool Exists
        {
            get { return m_exists; }
        }

        public Guid UniqueId
        {
            get { return m_uniqueId; }
        }

        public SPWeb ParentWeb
        {
            get { return m_web; }
        }

        public SPFolder ParentFolder
        {
            get { return m_parent; }
        }

        /// <summary>
        /// Server-relative URL, e.g. "/sites/a/Shared Documents/Folder".
        /// </summary>
        public string ServerRelativeUrl
        {
            get
            {
                if (m_parent == null)
                {
                    return m_web.ServerRelativeUrl;
                }
                return m_parent.ServerRelativeUrl.TrimEnd('/') + "/" + m_name;
            }
        }

        /// <summary>
        /// Web-relative URL, e.g. "Shared Documents/Folder".
        /// </summary>
        public string Url
        {
            get
            {
                if (m_parent == null)
                {
                    return "";
                }
                string parentUrl = m_parent.Url;
                return parentUrl.Length == 0 ? m_name : parentUrl + "/" + m_name;
            }
        }

        public Guid ParentListId
        {
            get { return m_list == null ? Guid.Empty : m_list.ID; }
        }

        /// <summary>
        /// The library the folder belongs to (by id), or Guid.Empty.
        /// </summary>
        public Guid ContainingDocumentLibrary
        {
            get { return m_list != null && m_list.IsLibrary ? m_list.ID : Guid.Empty; }
        }

        public SPDocumentLibrary DocumentLibrary
        {
            get { return m_list as SPDocumentLibrary; }
        }

        public SPFolderCollection SubFolders
        {
            get { return new SPFolderCollection(this, m_subFolders); }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(this, m_files); }
        }

        /// <summary>
        /// The folder's list item; null for a root folder or a folder outside a list.
        /// </summary>
        public SPListItem Item
        {
            get { return m_row == null ? null : new SPListItem(m_list, m_row); }
        }

        public Hashtable Properties
        {
            get { return m_properties; }
        }

        public string WelcomePage
        {
            get { return m_welcomePage; }
            set { m_welcomePage = value ?? ""; }
        }

        /// <summary>
        /// Content types of the list, in the order the New menu shows them.
        /// </summary>
        public IList<SPContentType> ContentTypeOrder
        {
            get
            {
                if (m_uniqueContentTypeOrder != null)
                {
                    return m_uniqueContentTypeOrder;
                }
                List<SPContentType> order = new List<SPContentType>();
                if (m_list != null)
                {
                    foreach (SPContentType contentType in m_list.ContentTypes)
                    {
                        if (!contentType.Hidden && !contentType.Id.IsChildOf(SPBuiltInContentTypeId.Folder))
                        {
                            order.Add(contentType);
                        }
                    }
                }
                return order;
            }
        }

        public IList<SPContentType> UniqueContentTypeOrder
        {
            get { return m_uniqueContentTypeOrder; }
            set { m_uniqueContentTypeOrder = value; }
        }

        /// <summary>
        /// Moves (or renames) the folder to the URL; a list's root folder moves the list's URL with it.
        /// Throws SPException when something is at the URL.
        /// </summary>
        public void MoveTo(string strNewUrl)
        {
            string oldUrl = ServerRelativeUrl;
            if (m_web.GetFolder(strNewUrl).Exists || m_web.GetFile(strNewUrl).Exists)
            {
                throw new SPException("A file or folder with the name " + strNewUrl + " already exists.");
            }
            SPFolder target = m_web.GetParentFolderForAdd(strNewUrl);
            m_parent.m_subFolders.Remove(this);
            m_parent = target;
            m_name = SPFileCollection.LeafName(strNewUrl);
            target.m_subFolders.Add(this);
            if (m_list != null)
            {
                if (m_list.RootFolder == this)
                {
                    m_list.MoveUrl(Url);
                }
                m_list.RenameFileRefs(oldUrl, ServerRelativeUrl);
            }
        }

        public void AddProperty(object key, object value)
        {
            m_properties[key] = value;
        }

        /// <summary>
        /// The folder is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }

        /// <summary>
        /// Removes the folder (with its files and sub folders) from its parent and its list.
        /// </summary>
        public void Delete()
        {
            if (m_parent != null)
            {
                m_parent.m_subFolders.Remove(this);
            }
            if (m_list != null && m_row != null)
            {
                m_list.RemoveRow(m_row);
            }
        }

        internal SPList List
        {
            get { return m_list; }
            set { m_list = value; }
        }

        /// <summary>
        /// True inside a list's Attachments folder: its files are not items.
        /// </summary>
        internal bool NoItems
        {
            get { return m_noItems; }
        }

        internal Hashtable Row
        {
            get { return m_row; }
            set { m_row = value; }
        }

        internal List<SPFolder> SubFolderList
        {
            get { return m_subFolders; }
        }

        internal List<SPFile> FileList
        {
            get { return m_files; }
        }

        internal SPFolder FindSubFolder(string name)
        {
            return m_subFolders.Find(delegate(SPFolder f) { return string.Equals(f.m_name, name, StringComparison.OrdinalIgnoreCase); });
        }

        internal SPFile FindFile(string name)
        {
            return m_files.Find(delegate(SPFile f) { return string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// Adds a sub folder; inside a list the folder gets its list item.
        /// </summary>
        internal SPFolder AddSubFolder(string name)
        {
            SPFolder existing = FindSubFolder(name);
            if (existing != null)
            {
                return existing;
            }
            SPFolder folder = new SPFolder(m_web, this, name, true);
            m_subFolders.Add(folder);
            folder.m_noItems = m_noItems || (m_parent != null && m_list != null && m_list.RootFolder == this && (name == "Attachments" || name == "Forms" && m_list.IsLibrary));
            if (m_list != null && !folder.m_noItems)
            {
                folder.m_row = m_list.AddFileSystemRow(folder.ServerRelativeUrl, SPFileSystemObjectType.Folder, SPBuiltInContentTypeId.Folder);
            }
            return folder;
        }
    }

    /// <summary>
    /// The sub folders of a folder.
    /// </summary>
    public partial class SPFolderCollection : IEnumerable<SPFolder>
    {
        private readonly SPFolder m_folder;
        private readonly List<SPFolder> m_folders;

        internal SPFolderCollection(SPFolder folder, List<SPFolder> folders)
        {
            m_folder = folder;
            m_folders = folders;
        }

        public int Count
        {
            get { return m_folders.Count; }
        }

        public SPFolder this[int index]
        {
            get { return m_folders[index]; }
        }

        /// <summary>
        /// The sub folder with the name (or URL); throws ArgumentException when there is none.
        /// </summary>
        public SPFolder this[string urlOfFolder]
        {
            get
            {
                SPFolder folder = m_folder.FindSubFolder(SPFileCollection.LeafName(urlOfFolder));
                if (folder == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return folder;
            }
        }

        /// <summary>
        /// Adds a folder by name, web-relative or server-relative URL; folders on the way are made too.
        /// </summary>
        public SPFolder Add(string strUrl)
        {
            string url = strUrl.Trim('/');
            string own = m_folder.ServerRelativeUrl.Trim('/');
            if (own.Length > 0 && url.StartsWith(own + "/", StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(own.Length + 1);
            }
            SPFolder folder = m_folder;
            foreach (string part in url.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.AddSubFolder(part);
            }
            return folder;
        }

        public void Delete(string strUrl)
        {
            this[strUrl].Delete();
        }

        public IEnumerator<SPFolder> GetEnumerator()
        {
            return new List<SPFolder>(m_folders).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
