// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A file of a web or library: its bytes, properties, check-out and publishing state, kept in memory.
    /// A file asked for by a URL where there is none has Exists false.
    /// </summary>
    public partial class SPFile
    {
        private readonly SPWeb m_web;
        private readonly SPFolder m_folder;
        private readonly string m_name;
        private readonly bool m_exists;
        private readonly Guid m_uniqueId = Guid.NewGuid();
        private readonly Hashtable m_properties = new Hashtable();
        private byte[] m_content = new byte[0];
        private byte[] m_ghostContent;
        private SPCustomizedPageStatus m_customizedPageStatus = SPCustomizedPageStatus.None;
        private SPFileLevel m_level = SPFileLevel.Published;
        private SPUser m_checkedOutByUser;
        private DateTime m_timeLastModified = DateTime.UtcNow;
        private Hashtable m_row;

        internal SPFile(SPWeb web, SPFolder folder, string name, bool exists)
        {
            m_web = web;
            m_folder = folder;
            m_name = name;
            m_exists = exists;
        }

        public enum SPCheckOutType
        {
            Online = 0,
            Offline = 1,
            None = 2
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

        public SPWeb Web
        {
            get { return m_web; }
        }

        public SPFolder ParentFolder
        {
            get { return m_folder; }
        }

        public string ServerRelativeUrl
        {
            get { return m_folder.ServerRelativeUrl.TrimEnd('/') + "/" + m_name; }
        }

        /// <summary>
        /// Web-relative URL, e.g. "Shared Documents/a.docx".
        /// </summary>
        public string Url
        {
            get
            {
                string folderUrl = m_folder.Url;
                return folderUrl.Length == 0 ? m_name : folderUrl + "/" + m_name;
            }
        }

        public bool InDocumentLibrary
        {
            get { return m_folder.List != null && m_folder.List.IsLibrary; }
        }

        public SPDocumentLibrary DocumentLibrary
        {
            get { return m_folder.List as SPDocumentLibrary; }
        }

        /// <summary>
        /// The file's list item in its library (null for a page there that is no item, such as a form); throws SPException
        /// for a file outside a library, as SharePoint does.
        /// </summary>
        public SPListItem Item
        {
            get
            {
                if (m_row == null && InDocumentLibrary)
                {
                    return null;
                }
                if (m_row == null)
                {
                    throw new SPException("The object specified does not belong to a list.");
                }
                return new SPListItem(m_folder.List, m_row);
            }
        }

        public Hashtable Properties
        {
            get { return m_properties; }
        }

        public SPCustomizedPageStatus CustomizedPageStatus
        {
            get { return m_customizedPageStatus; }
        }

        public SPFileLevel Level
        {
            get { return m_level; }
        }

        public SPCheckOutType CheckOutType
        {
            get { return m_checkedOutByUser == null ? SPCheckOutType.None : SPCheckOutType.Online; }
        }

        public SPUser CheckedOutByUser
        {
            get { return m_checkedOutByUser; }
        }

        /// <summary>
        /// True when the library forces check-out before editing.
        /// </summary>
        public bool RequiresCheckout
        {
            get { return m_folder.List != null && m_folder.List.ForceCheckout; }
        }

        public DateTime TimeLastModified
        {
            get { return m_timeLastModified; }
        }

        public long Length
        {
            get { return m_content.Length; }
        }

        public byte[] OpenBinary()
        {
            return (byte[])m_content.Clone();
        }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(m_content, false);
        }

        /// <summary>
        /// Saves new content: a ghosted file is customized from then on.
        /// </summary>
        public void SaveBinary(byte[] file)
        {
            m_content = (byte[])file.Clone();
            if (m_ghostContent != null)
            {
                m_customizedPageStatus = SPCustomizedPageStatus.Customized;
            }
            Touch();
        }

        public void SaveBinary(Stream file)
        {
            SaveBinary(SPFileCollection.ReadAll(file));
        }

        /// <summary>
        /// Goes back to the content the file was first provisioned with (its "ghost").
        /// </summary>
        public void RevertContentStream()
        {
            if (m_ghostContent != null)
            {
                m_content = (byte[])m_ghostContent.Clone();
                m_customizedPageStatus = SPCustomizedPageStatus.Uncustomized;
            }
        }

        public void CheckOut()
        {
            if (m_checkedOutByUser != null)
            {
                throw new SPException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + m_checkedOutByUser.LoginName + ".");
            }
            m_checkedOutByUser = m_web.CurrentUser;
            m_level = SPFileLevel.Checkout;
        }

        public void UndoCheckOut()
        {
            m_checkedOutByUser = null;
            m_level = SPFileLevel.Published;
        }

        public void CheckIn(string comment)
        {
            CheckIn(comment, SPCheckinType.MajorCheckIn);
        }

        /// <summary>
        /// Checks the file in: a minor check-in leaves a draft, the others publish it.
        /// </summary>
        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            if (m_checkedOutByUser == null && RequiresCheckout)
            {
                throw new SPException("The file \"" + ServerRelativeUrl + "\" is not checked out.");
            }
            m_checkedOutByUser = null;
            m_level = checkinType == SPCheckinType.MinorCheckIn && m_folder.List != null && m_folder.List.EnableMinorVersions
                ? SPFileLevel.Draft
                : SPFileLevel.Published;
            Touch();
        }

        public void Publish(string comment)
        {
            m_level = SPFileLevel.Published;
            Touch();
        }

        /// <summary>
        /// Approves the file: its item gets the moderation status Approved and the comment.
        /// </summary>
        public void Approve(string comment)
        {
            if (m_row != null)
            {
                m_row["_ModerationStatus"] = (int)SPModerationStatusType.Approved;
                m_row["_ModerationComments"] = comment;
            }
            m_level = SPFileLevel.Published;
        }

        public void CopyTo(string strNewUrl)
        {
            CopyTo(strNewUrl, false);
        }

        /// <summary>
        /// Copies the bytes and properties to a new URL of the same web.
        /// </summary>
        public void CopyTo(string strNewUrl, bool bOverWrite)
        {
            SPFolder target = m_web.GetParentFolderForAdd(strNewUrl);
            SPFile copy = target.Files.Add(SPFileCollection.LeafName(strNewUrl), m_content, bOverWrite);
            foreach (DictionaryEntry property in m_properties)
            {
                copy.m_properties[property.Key] = property.Value;
            }
        }

        public void Delete()
        {
            m_folder.FileList.Remove(this);
            if (m_row != null)
            {
                m_folder.List.RemoveRow(m_row);
            }
        }

        /// <summary>
        /// The file is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
            Touch();
        }

        internal Hashtable Row
        {
            get { return m_row; }
            set { m_row = value; }
        }

        internal void SetProvisionedContent(byte[] content, bool ghosted)
        {
            m_content = (byte[])content.Clone();
            if (ghosted)
            {
                m_ghostContent = (byte[])content.Clone();
                m_customizedPageStatus = SPCustomizedPageStatus.Uncustomized;
            }
        }

        private void Touch()
        {
            m_timeLastModified = DateTime.UtcNow;
            if (m_row != null)
            {
                m_row["Modified"] = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// The files of a folder.
    /// </summary>
    public partial class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPFolder m_folder;
        private readonly List<SPFile> m_files;

        internal SPFileCollection(SPFolder folder, List<SPFile> files)
        {
            m_folder = folder;
            m_files = files;
        }

        public int Count
        {
            get { return m_files.Count; }
        }

        public SPFile this[int index]
        {
            get { return m_files[index]; }
        }

        /// <summary>
        /// The file with the name (or URL); throws ArgumentException when there is none.
        /// </summary>
        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile file = m_folder.FindFile(LeafName(urlOfFile));
                if (file == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return file;
            }
        }

        public SPFile Add(string urlOfFile, byte[] file)
        {
            return Add(urlOfFile, file, null, false);
        }

        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            return Add(urlOfFile, file, null, overwrite);
        }

        public SPFile Add(string urlOfFile, Stream file)
        {
            return Add(urlOfFile, ReadAll(file), null, false);
        }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            return Add(urlOfFile, ReadAll(file), null, overwrite);
        }

        public SPFile Add(string urlOfFile, Stream file, Hashtable properties, bool overwrite)
        {
            return Add(urlOfFile, ReadAll(file), properties, overwrite);
        }

        public SPFile Add(string urlOfFile, byte[] file, SPFileCollectionAddParameters parameters)
        {
            return Add(urlOfFile, file, parameters.Properties, parameters.Overwrite);
        }

        public SPFile Add(string urlOfFile, Stream file, SPFileCollectionAddParameters parameters)
        {
            return Add(urlOfFile, ReadAll(file), parameters.Properties, parameters.Overwrite);
        }

        /// <summary>
        /// A new empty page of the template type (the stand-in writes a plain page body).
        /// </summary>
        public SPFile Add(string urlOfFile, SPTemplateFileType templateFileType)
        {
            string body = templateFileType == SPTemplateFileType.WikiPage
                ? "<%@ Page Inherits=\"Microsoft.SharePoint.WebPartPages.WikiEditPage\" %>"
                : "<%@ Page Inherits=\"Microsoft.SharePoint.WebPartPages.WebPartPage\" %>";
            SPFile file = Add(urlOfFile, System.Text.Encoding.UTF8.GetBytes(body), null, false);
            if (templateFileType == SPTemplateFileType.WikiPage && file.Row != null)
            {
                file.Row["WikiField"] = "";
            }
            return file;
        }

        /// <summary>
        /// Adds the file (name, web-relative or server-relative URL); throws SPException when it exists and
        /// overwrite is false. In a library the file gets its list item with the properties as values.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, Hashtable properties, bool overwrite)
        {
            SPFolder folder = m_folder;
            string url = urlOfFile.Replace('\\', '/');
            if (url.IndexOf('/') >= 0)
            {
                folder = m_folder.ParentWeb.GetParentFolderForAdd(url.StartsWith("/") || url.Contains("://") ? url : m_folder.ServerRelativeUrl.TrimEnd('/') + "/" + url);
            }
            string name = LeafName(url);
            SPFile existing = folder.FindFile(name);
            if (existing != null)
            {
                if (!overwrite)
                {
                    // The message names the web's current user, whereas SharePoint's message names
                    // the user who last modified the existing file.
                    throw new SPException("A file with the name " + existing.ServerRelativeUrl + " already exists. It was last modified by " + existing.ParentFolder.ParentWeb.CurrentUser.LoginName + " on " + existing.TimeLastModified + ".");
                }
                existing.SaveBinary(file);
                CopyProperties(existing, properties);
                return existing;
            }
            SPFile added = new SPFile(folder.ParentWeb, folder, name, true);
            added.SetProvisionedContent(file, false);
            folder.FileList.Add(added);
            if (folder.List != null && !folder.NoItems && folder.List.IsLibrary)
            {
                added.Row = folder.List.AddFileSystemRow(added.ServerRelativeUrl, SPFileSystemObjectType.File, SPBuiltInContentTypeId.Document);
            }
            CopyProperties(added, properties);
            return added;
        }

        public void Delete(string urlOfFile)
        {
            this[urlOfFile].Delete();
        }

        public IEnumerator<SPFile> GetEnumerator()
        {
            return new List<SPFile>(m_files).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static void CopyProperties(SPFile file, Hashtable properties)
        {
            if (properties == null)
            {
                return;
            }
            foreach (DictionaryEntry property in properties)
            {
                file.Properties[property.Key] = property.Value;
                if (file.Row != null && file.DocumentLibrary != null && file.DocumentLibrary.Fields.ContainsField(property.Key.ToString()))
                {
                    file.Row[file.DocumentLibrary.Fields.GetField(property.Key.ToString()).InternalName] = property.Value;
                }
            }
        }

        internal static string LeafName(string url)
        {
            string trimmed = url.TrimEnd('/');
            return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
        }

        internal static byte[] ReadAll(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    /// <summary>
    /// Options of SPFileCollection.Add.
    /// </summary>
    public partial class SPFileCollectionAddParameters
    {
        private bool m_overwrite;
        private bool m_requireWebFilePermissions;
        private Hashtable m_properties;

        public bool Overwrite
        {
            get { return m_overwrite; }
            set { m_overwrite = value; }
        }

        /// <summary>
        /// The flag is only stored: the Add overloads that take parameters read just Properties and
        /// Overwrite, so this setting changes nothing in this stub, unlike SharePoint, where it
        /// affects the permission check for the add.
        /// </summary>
        public bool RequireWebFilePermissions
        {
            get { return m_requireWebFilePermissions; }
            set { m_requireWebFilePermissions = value; }
        }

        public Hashtable Properties
        {
            get { return m_properties; }
            set { m_properties = value; }
        }
    }

    /// <summary>
    /// Approval state of an item.
    /// </summary>
    public partial class SPModerationInformation
    {
        private readonly SPListItem m_item;

        internal SPModerationInformation(SPListItem item)
        {
            m_item = item;
        }

        public SPModerationStatusType Status
        {
            get
            {
                object value = m_item.GetRowValue("_ModerationStatus");
                return value == null ? SPModerationStatusType.Approved : (SPModerationStatusType)Convert.ToInt32(value);
            }
            set { m_item.SetRowValue("_ModerationStatus", (int)value); }
        }

        public string Comment
        {
            get { return m_item.GetRowValue("_ModerationComments") as string; }
            set { m_item.SetRowValue("_ModerationComments", value); }
        }
    }

    /// <summary>
    /// The names of an item's attachments; the files live in the list's "Attachments/ID" folder.
    /// </summary>
    public partial class SPAttachmentCollection : IEnumerable<string>
    {
        private readonly SPListItem m_item;

        internal SPAttachmentCollection(SPListItem item)
        {
            m_item = item;
        }

        private SPFolder Folder
        {
            get
            {
                SPList list = m_item.ParentList;
                return list.RootFolder.SubFolders.Add("Attachments/" + m_item.ID);
            }
        }

        public int Count
        {
            get { return Folder.FileList.Count; }
        }

        public string this[int index]
        {
            get { return Folder.FileList[index].Name; }
        }

        /// <summary>
        /// Server-relative URL of the attachments folder, ending with "/".
        /// </summary>
        public string UrlPrefix
        {
            get { return Folder.ServerRelativeUrl + "/"; }
        }

        public void Add(string leafName, byte[] data)
        {
            // The file is written to the attachments folder at once, whereas SharePoint's Add
            // takes effect only when the item is updated, and AddNow is the call that writes at
            // once.
            Folder.Files.Add(leafName, data, true);
        }

        public void Delete(string leafName)
        {
            // The file is removed at once, whereas SharePoint's Delete takes effect only when the
            // item is updated, and DeleteNow is the call that removes at once.
            Folder.Files.Delete(leafName);
        }

        public IEnumerator<string> GetEnumerator()
        {
            List<string> names = new List<string>();
            foreach (SPFile file in Folder.FileList)
            {
                names.Add(file.Name);
            }
            return names.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
