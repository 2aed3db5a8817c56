// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The list's folders, files, content types, forms, queries and settings.
    /// </summary>
    public partial class SPList
    {
        private SPFolder m_rootFolder;
        private SPContentTypeCollection m_contentTypes;
        private SPFormCollection m_forms;
        private readonly SPUserResource m_titleResource = new SPUserResource();
        private readonly SPUserResource m_descriptionResource = new SPUserResource();
        private bool m_contentTypesEnabled;
        private bool m_enableFolderCreation = true;
        private bool m_enableVersioning;
        private bool m_enableMinorVersions;
        private bool m_enableModeration;
        private bool m_forceCheckout;
        private bool m_hidden;
        private bool m_enableAssignToEmail;
        private bool m_enablePeopleSelector;
        private bool m_enableThrottling = true;
        private bool m_allowEveryoneViewItems;
        private bool m_excludeFromOfflineClient;
        private bool m_navigateForFormsPages;
        private int m_majorVersionLimit;
        private int m_majorWithMinorVersionsLimit;
        private int m_version;
        /// <summary>
        /// Every list starts with the generic-list icon here, whatever its template; in SharePoint
        /// the default icon depends on the template, and document libraries get a different one.
        /// </summary>
        private string m_imageUrl = "/_layouts/15/images/itgen.png";
        private DefaultItemOpen m_defaultItemOpen = DefaultItemOpen.PreferClient;
        private Guid m_templateFeatureId = Guid.Empty;

        public SPBaseType BaseType
        {
            get
            {
                if (IsLibrary)
                {
                    return SPBaseType.DocumentLibrary;
                }
                if (m_baseTemplate == SPListTemplateType.Survey)
                {
                    return SPBaseType.Survey;
                }
                return m_baseTemplate == SPListTemplateType.DiscussionBoard ? SPBaseType.DiscussionBoard : SPBaseType.GenericList;
            }
        }

        /// <summary>
        /// The list's root folder, e.g. "Lists/Tasks" under the web's root folder.
        /// </summary>
        public SPFolder RootFolder
        {
            get
            {
                if (m_rootFolder == null)
                {
                    SPFolder parent = m_parentWeb.RootFolder;
                    string[] parts = m_url.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        parent = parent.AddSubFolder(parts[i]);
                    }
                    m_rootFolder = new SPFolder(m_parentWeb, parent, parts[parts.Length - 1], true);
                    m_rootFolder.List = this;
                    parent.SubFolderList.Add(m_rootFolder);
                }
                return m_rootFolder;
            }
        }

        public SPListCollection Lists
        {
            get { return m_parentWeb.Lists; }
        }

        public SPContentTypeCollection ContentTypes
        {
            get
            {
                if (m_contentTypes == null)
                {
                    m_contentTypes = new SPContentTypeCollection(this);
                    SPContentTypeId defaultId = m_baseTemplate == SPListTemplateType.WebPageLibrary ? SPBuiltInContentTypeId.WikiDocument
                        : IsLibrary ? SPBuiltInContentTypeId.Document : SPBuiltInContentTypeId.Item;
                    SPContentType siteType = m_parentWeb.AvailableContentTypes[defaultId];
                    if (siteType != null)
                    {
                        m_contentTypes.AddCopy(siteType);
                    }
                    SPContentType folderType = m_parentWeb.AvailableContentTypes[SPBuiltInContentTypeId.Folder];
                    if (folderType != null)
                    {
                        m_contentTypes.AddCopy(folderType).Hidden = true;
                    }
                }
                return m_contentTypes;
            }
        }

        public bool ContentTypesEnabled
        {
            get { return m_contentTypesEnabled; }
            set { m_contentTypesEnabled = value; }
        }

        public bool AllowContentTypes
        {
            get { return true; }
        }

        public SPFormCollection Forms
        {
            get
            {
                if (m_forms == null)
                {
                    m_forms = new SPFormCollection(this);
                }
                return m_forms;
            }
        }

        /// <summary>
        /// The form's URL, or the URL set for it.
        /// </summary>
        public string DefaultDisplayFormUrl
        {
            get { return m_defaultDisplayFormUrl ?? Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl; }
            set { m_defaultDisplayFormUrl = value; }
        }

        private string m_defaultDisplayFormUrl;

        /// <summary>
        /// The form's URL, or the URL set for it.
        /// </summary>
        public string DefaultEditFormUrl
        {
            get { return m_defaultEditFormUrl ?? Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl; }
            set { m_defaultEditFormUrl = value; }
        }

        private string m_defaultEditFormUrl;

        /// <summary>
        /// The form's URL, or the URL set for it.
        /// </summary>
        public string DefaultNewFormUrl
        {
            get { return m_defaultNewFormUrl ?? Forms[PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl; }
            set { m_defaultNewFormUrl = value; }
        }

        private string m_defaultNewFormUrl;

        public string DefaultViewUrl
        {
            get { return DefaultView == null ? RootFolder.ServerRelativeUrl : DefaultView.ServerRelativeUrl; }
        }

        public SPUserResource TitleResource
        {
            get { return m_titleResource; }
        }

        public SPUserResource DescriptionResource
        {
            get { return m_descriptionResource; }
        }

        public bool EnableFolderCreation
        {
            get { return m_enableFolderCreation; }
            set { m_enableFolderCreation = value; }
        }

        public bool EnableVersioning
        {
            get { return m_enableVersioning; }
            set { m_enableVersioning = value; }
        }

        public bool EnableMinorVersions
        {
            get { return m_enableMinorVersions; }
            set { m_enableMinorVersions = value; }
        }

        public bool EnableModeration
        {
            get { return m_enableModeration; }
            set { m_enableModeration = value; }
        }

        public bool ForceCheckout
        {
            get { return m_forceCheckout; }
            set { m_forceCheckout = value; }
        }

        public bool Hidden
        {
            get { return m_hidden; }
            set { m_hidden = value; }
        }

        public bool EnableAssignToEmail
        {
            get { return m_enableAssignToEmail; }
            set { m_enableAssignToEmail = value; }
        }

        public bool EnablePeopleSelector
        {
            get { return m_enablePeopleSelector; }
            set { m_enablePeopleSelector = value; }
        }

        public bool EnableThrottling
        {
            get { return m_enableThrottling; }
            set { m_enableThrottling = value; }
        }

        public bool AllowEveryoneViewItems
        {
            get { return m_allowEveryoneViewItems; }
            set { m_allowEveryoneViewItems = value; }
        }

        public bool ExcludeFromOfflineClient
        {
            get { return m_excludeFromOfflineClient; }
            set { m_excludeFromOfflineClient = value; }
        }

        public bool NavigateForFormsPages
        {
            get { return m_navigateForFormsPages; }
            set { m_navigateForFormsPages = value; }
        }

        public int MajorVersionLimit
        {
            get { return m_majorVersionLimit; }
            set { m_majorVersionLimit = value; }
        }

        public int MajorWithMinorVersionsLimit
        {
            get { return m_majorWithMinorVersionsLimit; }
            set { m_majorWithMinorVersionsLimit = value; }
        }

        public DefaultItemOpen DefaultItemOpen
        {
            get { return m_defaultItemOpen; }
            set { m_defaultItemOpen = value; }
        }

        public string ImageUrl
        {
            get { return m_imageUrl; }
            set { m_imageUrl = value; }
        }

        /// <summary>
        /// Counts the Update() calls, as the schema version does.
        /// </summary>
        public int Version
        {
            get { return m_version; }
        }

        public Guid TemplateFeatureId
        {
            // In this stub this is always Guid.Empty; in SharePoint it gives the id of the feature
            // that defines the list's template.
            get { return m_templateFeatureId; }
        }

        public bool HasExternalDataSource
        {
            get { return false; }
        }

        public bool IsSiteAssetsLibrary
        {
            get { return m_url == "SiteAssets"; }
        }

        /// <summary>
        /// The item with the id; throws ArgumentException when there is none.
        /// </summary>
        public SPListItem GetItemById(int id)
        {
            Hashtable row = m_rows.Find(delegate(Hashtable r) { return (int)r["ID"] == id; });
            if (row == null)
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
            return new SPListItem(this, row);
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            Hashtable row = m_rows.Find(delegate(Hashtable r) { return uniqueId.Equals(r["UniqueId"]); });
            if (row == null)
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
            return new SPListItem(this, row);
        }

        /// <summary>
        /// The items that the query's CAML selects (see SPQuery).
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            return query.Run(this, m_rows);
        }

        public SPListItemCollection GetItems(SPView view)
        {
            return new SPQuery(view).Run(this, m_rows);
        }

        public SPListItem AddItem()
        {
            return Items.Add();
        }

        /// <summary>
        /// A new item in the folder; a Folder item becomes a folder when Update() keeps it.
        /// </summary>
        public SPListItem AddItem(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            SPFolder folder = string.IsNullOrEmpty(folderUrl) ? RootFolder : m_parentWeb.GetFolder(folderUrl);
            return new SPListItem(this, null, folder, underlyingObjectType == SPFileSystemObjectType.Folder ? leafName : null);
        }

        internal Hashtable AddFileSystemRow(string serverRelativeUrl, SPFileSystemObjectType type, SPContentTypeId contentTypeId)
        {
            Hashtable row = new Hashtable(StringComparer.Ordinal);
            DateTime now = DateTime.Now;
            row["ID"] = NextItemId();
            row["UniqueId"] = Guid.NewGuid();
            row["Created"] = now;
            row["Modified"] = now;
            SetFileRef(row, serverRelativeUrl);
            row["FSObjType"] = (int)type;
            if (type == SPFileSystemObjectType.File)
            {
                SetFileType(row);
            }
            SPContentType contentType = ContentTypes.FindNearestParent(contentTypeId);
            row["ContentTypeId"] = contentType == null ? contentTypeId.ToString() : contentType.Id.ToString();
            row["ContentType"] = contentType == null ? null : contentType.Name;
            if (type == SPFileSystemObjectType.Folder)
            {
                row["Title"] = row["FileLeafRef"];
            }
            SPUser user = m_parentWeb.CurrentUser;
            if (user != null)
            {
                row["Author"] = user.ID + ";#" + user.Name;
                row["Editor"] = user.ID + ";#" + user.Name;
            }
            m_rows.Add(row);
            return row;
        }

        internal static void SetFileRef(Hashtable row, string serverRelativeUrl)
        {
            int slash = serverRelativeUrl.LastIndexOf('/');
            row["FileRef"] = serverRelativeUrl;
            row["ServerUrl"] = serverRelativeUrl;
            row["FileLeafRef"] = serverRelativeUrl.Substring(slash + 1);
            row["FileDirRef"] = slash <= 0 ? "" : serverRelativeUrl.Substring(0, slash);
        }

        internal void MoveUrl(string webRelativeUrl)
        {
            m_url = webRelativeUrl;
        }

        /// <summary>
        /// Items below a moved folder get their new FileRef and FileDirRef.
        /// </summary>
        internal void RenameFileRefs(string oldUrl, string newUrl)
        {
            MoveFormUrls(oldUrl, newUrl);
            foreach (Hashtable row in m_rows)
            {
                string fileRef = row["FileRef"] as string;
                if (fileRef != null && (string.Equals(fileRef, oldUrl, StringComparison.OrdinalIgnoreCase) || fileRef.StartsWith(oldUrl + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    SetFileRef(row, newUrl + fileRef.Substring(oldUrl.Length));
                }
            }
        }

        internal void RemoveRow(Hashtable row)
        {
            m_rows.Remove(row);
        }

        internal void CountUpdate()
        {
            m_version++;
        }
    }

    /// <summary>
    /// A document library.
    /// </summary>
    public partial class SPDocumentLibrary : SPList
    {
        private string m_documentTemplateUrl;

        internal SPDocumentLibrary(SPWeb web, string title, string description, string url, SPListTemplateType templateType)
            : base(web, title, description, url, templateType)
        {
        }

        public string DocumentTemplateUrl
        {
            get { return m_documentTemplateUrl; }
            set { m_documentTemplateUrl = value; }
        }
    }

    /// <summary>
    /// A form page of a list (display, edit, new).
    /// </summary>
    public partial class SPForm
    {
        private readonly SPList m_list;
        private readonly PAGETYPE m_type;
        private readonly string m_leafName;

        internal SPForm(SPList list, PAGETYPE type, string leafName)
        {
            m_list = list;
            m_type = type;
            m_leafName = leafName;
        }

        public PAGETYPE Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// Web-relative URL of the form (below the list's URL, which may move).
        /// </summary>
        public string Url
        {
            get { return m_list.RootFolder.Url + (m_list.IsLibrary ? "/Forms/" : "/") + m_leafName; }
        }

        public string ServerRelativeUrl
        {
            get { return m_list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; }
        }
    }

    /// <summary>
    /// The forms of a list: DispForm.aspx, EditForm.aspx and NewForm.aspx (Upload.aspx in a library).
    /// </summary>
    public partial class SPFormCollection : IEnumerable<SPForm>
    {
        private readonly List<SPForm> m_forms = new List<SPForm>();

        internal SPFormCollection(SPList list)
        {
            m_forms.Add(new SPForm(list, PAGETYPE.PAGE_DISPLAYFORM, "DispForm.aspx"));
            m_forms.Add(new SPForm(list, PAGETYPE.PAGE_EDITFORM, "EditForm.aspx"));
            m_forms.Add(new SPForm(list, PAGETYPE.PAGE_NEWFORM, list.IsLibrary ? "Upload.aspx" : "NewForm.aspx"));
        }

        /// <summary>
        /// The form of the type; throws ArgumentException when the list has none.
        /// </summary>
        public SPForm this[PAGETYPE type]
        {
            get
            {
                SPForm form = m_forms.Find(delegate(SPForm f) { return f.Type == type; });
                if (form == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return form;
            }
        }

        public int Count
        {
            get { return m_forms.Count; }
        }

        public IEnumerator<SPForm> GetEnumerator()
        {
            return m_forms.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Where a document opens by default.
    /// </summary>
    public enum DefaultItemOpen
    {
        PreferClient = 0,
        Browser = 1
    }
}
