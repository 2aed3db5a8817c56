using System;
using System.Net.Mail;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.IO;

using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Defines a collection of mail attachments .
    /// </summary>
    public sealed class MessageAttachmentCollection
    {
        /// <summary>
        /// Keyed by attachment name. Dictionary.Add throws ArgumentException on a duplicate key,
        /// and only AddFile avoids that.
        /// </summary>
        private readonly IDictionary<string, Attachment> m_attachments;
        /// <summary>
        /// Only ever increases, and is shared by every call that generates a key. Numbers skipped
        /// by AddFolder are never reused.
        /// </summary>
        private int m_counter;
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(MessageAttachmentCollection).FullName);
         
        internal MessageAttachmentCollection()
        {
            m_attachments = new Dictionary<string, Attachment>();
        }

        private string GetNextKey()
        {
            m_counter++;
            // For example, the third call returns "attachment3.dat".
            return string.Format("attachment{0}.dat", m_counter);
        }

        /// <summary>
        /// Gets a value specifying how many attachments are defined within this collection.
        /// </summary>
        public int Count
        {
            get { return m_attachments.Count; }
        }

        /// <summary>
        /// Adds the specified content bytes to this mail message .
        /// </summary>
        /// <param name="content">Content of file as array of bytes.</param>
        public bool AddContent(byte[] content)
        {
            return AddContent(null, content);
        }

        /// <summary>
        /// Adds the specified content with the specified key to this mail message .
        /// </summary>
        /// <param name="key">Name of the attachment .</param>
        /// <param name="content">Content of file as array of bytes.</param>
        public bool AddContent(string key, byte[] content)
        {
            return AddContent(key, content, null);
        }

        /// <summary>
        /// Adds the specified content bytes to this mail message .
        /// </summary>
        /// <param name="key">Name of the attachment .</param>
        /// <param name="content">Content of file as array of bytes. </param>
        /// <param name="mimeType">MimeType of the content.</param>
        public bool AddContent(string key, byte[] content, string mimeType)
        {
            if (content == null)
            {
                return false;
            }
            // An explicit key is used as it stands. Passing the same key twice throws from
            // Dictionary.Add.
            var attachmentKey = key ?? GetNextKey();

            if (s_log.IsDebugEnabled)
            {
                // Integer division before formatting. For example, 1536 bytes logs as 1 KB, and
                // anything under 1024 bytes logs as 0.
                s_log.Debug(string.Format(@"Adding content (length '{1:#0.#}' KB) with name '{0}'.", attachmentKey, content.LongLength / 1024));
            }
            // The attachment reads from a MemoryStream over the caller's array. The key doubles as
            // the attachment's file name.
            m_attachments.Add(attachmentKey, new Attachment(new MemoryStream(content), attachmentKey, mimeType));
            return true;
        }

        /// <summary>
        /// Adds the specified local file (that is on the server where the application runs) to this mail message . 
        /// </summary>
        /// <param name="fileName">URL of the file on the server e.g. c:\temp\document.txt.</param>
        public bool AddLocalFile(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("url", "No sharepoint file object to add");
            }

            // The key is the file-name part of the path, so "c:\temp\document.txt" becomes
            // "document.txt". Two local files with the same name throw on the second add.
            var attachmentKey = Path.GetFileName(fileName) ?? GetNextKey();

            m_attachments.Add(attachmentKey, new Attachment(fileName, (string)null));
            return true;
        }

        /// <summary>
        /// Adds the specified sharepoint weburl (that is server relative) to this mail message .
        /// </summary>
        /// <param name="web">Sharepoint web.</param>
        /// <param name="url">Server relative url e.g. http://server/sites/website/file.docx.</param>
        public bool AddUrl(SPWeb web, string url)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web", "No sharepoint web");
            }
            if (url == null)
            {
                throw new ArgumentNullException("url", "No sharepoint file object to add");
            }
            // Anything other than an SPFile or SPFolder, including null, yields false.
            var fileOrFolderObject = web.GetFileOrFolderObject(url);
            if (fileOrFolderObject is SPFile)
            {
                return AddFile((SPFile)fileOrFolderObject);
            }

            return fileOrFolderObject is SPFolder && AddFolder((SPFolder)fileOrFolderObject);
        }

        /// <summary>
        /// Adds the specified sharepoint attachment to this mail message . 
        /// </summary>
        /// <param name="file">Sharepoint file to add .</param>
        public bool AddFile(SPFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file", "No sharepoint file object to add");
            }
            var attachmentKey = file.Name;
            return AddFile(attachmentKey, file);
        }

        /// <summary>
        /// Adds the specified sharepoint attachment with the specified key to this mail message . 
        /// </summary>
        /// <param name="key">Name of the attachment .</param>
        /// <param name="file">Sharepoint file to add .</param>
        public bool AddFile(string key, SPFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file", "No sharepoint file object to add");
            }
            // A missing file is reported as false, not thrown.
            if (!file.Exists)
            {
                return false;
            }
            var attachmentKey = key ?? GetNextKey();

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format(@"Adding file '{1}' with name '{0}'.", attachmentKey, file.ServerRelativeUrl));
            }
            // On a name clash only the dictionary key is replaced by a generated one. The
            // attachment keeps attachmentKey as its name. For example, a second "a.docx" is stored
            // under "attachment2.dat" but still arrives as "a.docx".
            m_attachments.Add(m_attachments.ContainsKey(attachmentKey) ? GetNextKey() : attachmentKey, new Attachment(file.OpenBinaryStream(), attachmentKey, null));
            return true;
        }


        /// <summary>
        /// Adds all attachments of the specified sharepoint list item to this mail message .
        /// </summary>
        /// <param name="item">The item to be added.</param>
        public bool AddItem(SPListItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item", "No sharepoint item to add");
            }

            // Document items attach their own file. Other items attach their list-item
            // attachments.
            if (ItemUtility.IsFile(item))
            {
                return AddFile(item.File);
            }

            return AddItem(null, item);
        }


        /// <summary>
        /// Adds all attachments of the specified sharepoint list item to this mail message .
        /// </summary>
        /// <param name="key">Applies to filename attachments.</param>
        /// <param name="item">The item to be added.</param>
        public bool AddItem(string key, SPListItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item", "No sharepoint item to add");
            }

            if (ItemUtility.IsFile(item))
            {
                return AddFile(key, item.File);
            }


            var attachments = item.Attachments;
            if (attachments == null ||
                attachments.Count == 0)
            {
                return false;
            }


            var web = item.ParentList.ParentWeb;
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format(@"Adding {1} attachments from item folder {0}.", attachments.UrlPrefix, attachments.Count));
            }

            foreach (string filename in attachments)
            {
                // UrlPrefix is the item's attachment folder, so prefix plus file name addresses
                // one attachment file.
                var file = web.GetFile(attachments.UrlPrefix + filename);
                // The result of each AddFile is ignored. True is returned once the item has any
                // attachment names.
                AddFile(filename, file);
            }
            return true;
        }

        /// <summary>
        /// Adds all files contained within the specified sharepoint attachment folder to this mail message . 
        /// </summary>
        /// <param name="folder">The folder to be added.</param>
        public bool AddFolder(SPFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder", "No sharepoint folder to add");
            }
            var attachmentKey = folder.Name;
            return AddFolder(attachmentKey, folder);
        }

        /// <summary>
        /// Adds all files contained within the specified sharepoint attachment folder to this mail message .
        /// </summary>
        /// <param name="key">Name of the attachment .</param>
        /// <param name="folder">The folder to be added.</param>
        public bool AddFolder(string key, SPFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder", "No sharepoint folder to add");
            }

            if (key == null)
            {
                GetNextKey();
            }

            var files = folder.Files;
            if (files == null ||
                files.Count == 0)
            {
                return false;
            }

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format(@"Adding {1} files from folder '{0}'.", folder.ServerRelativeUrl, files.Count));
            }
            bool bAdded = false;
            // Each file is keyed by its own name through AddFile(file). Only the folder's direct
            // files are included.
            foreach (SPFile file in files)
            {
                if (AddFile(file))
                {
                    bAdded = true;
                }
            }
            return bAdded;
        }

        /// <summary>
        /// Copies the attachments of this collection to another one.
        /// </summary>
        /// <param name="attachments">The target attachment collection.</param>
        internal void CopyTo(System.Net.Mail.AttachmentCollection attachments)
        {
            // The Attachment objects and their streams are handed over, not copied. Whoever
            // disposes the MailMessage disposes them too.
            foreach (var attachment in m_attachments.Values)
            {
                attachments.Add(attachment);
            }
        }
    }
}
