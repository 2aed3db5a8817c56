// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A list or library of a web, with its fields, views and items kept in memory.
    /// </summary>
    public partial class SPList
    {
        private readonly Guid m_id = Guid.NewGuid();
        private readonly SPWeb m_parentWeb;
        private string m_url;
        private readonly SPListTemplateType m_baseTemplate;
        private readonly SPFieldCollection m_fields;
        private readonly SPViewCollection m_views;
        private readonly List<Hashtable> m_rows = new List<Hashtable>();
        private int m_lastId;
        private string m_title;
        private string m_description;
        private bool m_onQuickLaunch;
        private bool m_multipleDataList;
        private bool m_enableAttachments = true;

        internal SPList(SPWeb parentWeb, string title, string description, string url, SPListTemplateType baseTemplate)
        {
            m_parentWeb = parentWeb;
            m_title = title;
            m_description = description;
            m_url = url;
            m_baseTemplate = baseTemplate;
            m_fields = new SPFieldCollection(this);
            m_views = new SPViewCollection(this);

            m_fields.AddBuiltIn(SPBuiltInFieldId.ID, "ID", "ID", SPFieldType.Counter, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.Title, "Title", "Title", SPFieldType.Text, false);
            m_fields.AddBuiltIn(SPBuiltInFieldId.Created, "Created", "Created", SPFieldType.DateTime, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.Modified, "Modified", "Modified", SPFieldType.DateTime, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.Author, "Author", "Created By", SPFieldType.User, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.Editor, "Editor", "Modified By", SPFieldType.User, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.ContentType, "ContentType", "Content Type", SPFieldType.Computed, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.ContentTypeId, "ContentTypeId", "Content Type ID", SPFieldType.ContentTypeId, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.FileLeafRef, "FileLeafRef", "Name", SPFieldType.File, false);
            m_fields.AddBuiltIn(SPBuiltInFieldId.FileRef, "FileRef", "URL Path", SPFieldType.Lookup, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.FileDirRef, "FileDirRef", "Path", SPFieldType.Lookup, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.FSObjType, "FSObjType", "Item Type", SPFieldType.Lookup, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId._ModerationStatus, "_ModerationStatus", "Approval Status", SPFieldType.ModStat, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.LinkTitle, "LinkTitle", "Title", SPFieldType.Computed, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.File_x0020_Type, "File_x0020_Type", "File Type", SPFieldType.Text, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.DocIcon, "DocIcon", "Type", SPFieldType.Computed, true);
            m_fields.AddBuiltIn(SPBuiltInFieldId.ServerUrl, "ServerUrl", "Server Relative URL", SPFieldType.Computed, true);
            foreach (SPField field in m_fields)
            {
                field.Hidden = field.InternalName != "Title" && field.InternalName != "Created" && field.InternalName != "Modified"
                    && field.InternalName != "Author" && field.InternalName != "Editor" && field.InternalName != "ContentType";
            }
            if (baseTemplate == SPListTemplateType.WebPageLibrary)
            {
                m_fields.AddBuiltIn(SPBuiltInFieldId.WikiField, "WikiField", "Wiki Content", SPFieldType.Note, false);
            }
            else if (baseTemplate == SPListTemplateType.UserInformation)
            {
                m_fields.AddBuiltIn(SPBuiltInFieldId.UserInfoHidden, "UserInfoHidden", "Hidden", SPFieldType.Boolean, false);
                m_fields[SPBuiltInFieldId.UserInfoHidden].Hidden = true;
            }
            m_views.Add(IsLibrary ? "All Documents" : "All Items", true).ViewFields.Add("Title");
        }

        public Guid ID
        {
            get { return m_id; }
        }

        /// <summary>
        /// The title in the current UI culture (TitleResource), else in the web's language, else as created.
        /// </summary>
        public string Title
        {
            get { return m_titleResource.GetValueForUICulture(System.Globalization.CultureInfo.CurrentUICulture) ?? m_titleResource.GetValueForUICulture(m_parentWeb.UICulture) ?? m_title; }
            set { m_title = value; m_titleResource.Value = value; }
        }

        public string Description
        {
            get { return m_descriptionResource.GetValueForUICulture(System.Globalization.CultureInfo.CurrentUICulture) ?? m_descriptionResource.GetValueForUICulture(m_parentWeb.UICulture) ?? m_description; }
            set { m_description = value; m_descriptionResource.Value = value; }
        }

        public SPListTemplateType BaseTemplate
        {
            get { return m_baseTemplate; }
        }

        public SPWeb ParentWeb
        {
            get { return m_parentWeb; }
        }

        public bool OnQuickLaunch
        {
            get { return m_onQuickLaunch; }
            set { m_onQuickLaunch = value; }
        }

        public bool MultipleDataList
        {
            get { return m_multipleDataList; }
            set { m_multipleDataList = value; }
        }

        public bool EnableAttachments
        {
            get { return m_enableAttachments; }
            set { m_enableAttachments = value; }
        }

        public SPFieldCollection Fields
        {
            get { return m_fields; }
        }

        public SPViewCollection Views
        {
            get { return m_views; }
        }

        public SPView DefaultView
        {
            get { return m_views.DefaultView; }
        }

        /// <summary>
        /// The items as they are now; each call reads them afresh.
        /// </summary>
        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, m_rows); }
        }

        public int ItemCount
        {
            get { return m_rows.Count; }
        }

        /// <summary>
        /// The list is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
            CountUpdate();
        }

        /// <summary>
        /// Web-relative URL of the list, e.g. "Lists/Tasks" or "Shared Documents".
        /// </summary>
        internal string WebRelativeUrl
        {
            get { return m_url; }
        }

        internal bool IsLibrary
        {
            get { return IsLibraryTemplate(m_baseTemplate); }
        }

        internal static bool IsLibraryTemplate(SPListTemplateType templateType)
        {
            return templateType == SPListTemplateType.DocumentLibrary
                || templateType == SPListTemplateType.PictureLibrary
                || templateType == SPListTemplateType.XMLForm
                || templateType == SPListTemplateType.DataConnectionLibrary
                || templateType == SPListTemplateType.WebPageLibrary
                || templateType == SPListTemplateType.MasterPageCatalog
                || templateType == SPListTemplateType.WebPartCatalog
                || templateType == SPListTemplateType.ListTemplateCatalog
                || templateType == SPListTemplateType.SolutionCatalog
                || templateType == SPListTemplateType.ThemeCatalog
                || templateType == SPListTemplateType.DesignCatalog
                || templateType == SPListTemplateType.WebTemplateCatalog
                || (int)templateType == 850; // the publishing feature's Pages library
        }

        internal void AddRow(Hashtable row)
        {
            m_rows.Add(row);
        }

        internal int NextItemId()
        {
            m_lastId++;
            return m_lastId;
        }
    }

    /// <summary>
    /// The lists of a web.
    /// </summary>
    public sealed partial class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb m_web;
        private readonly List<SPList> m_lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            m_web = web;
        }

        /// <summary>
        /// Creates a list; its URL is the title without spaces, under "Lists/" unless it is a library.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return Add(title, description, null, templateType).ID;
        }

        internal SPList Add(string title, string description, string url, SPListTemplateType templateType)
        {
            if (Find(title) != null)
            {
                throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.");
            }
            return AddInstance(title, description, url, templateType);
        }

        /// <summary>
        /// Creates a list as a feature's list instance does: its title need not be free.
        /// </summary>
        internal SPList AddInstance(string title, string description, string url, SPListTemplateType templateType)
        {
            if (url == null)
            {
                string name = title.Replace(" ", "");
                url = SPList.IsLibraryTemplate(templateType) ? name : "Lists/" + name;
            }
            SPList list = SPList.IsLibraryTemplate(templateType)
                ? new SPDocumentLibrary(m_web, title, description, url, templateType)
                : new SPList(m_web, title, description, url, templateType);
            m_lists.Add(list);
            // the list's folder is among the web's folders from the start: files may be added to it by URL
            SPFolder rootFolder = list.RootFolder;
            list.ProvisionForms();
            return list;
        }

        /// <summary>
        /// The list with the title; throws ArgumentException when there is none.
        /// </summary>
        public SPList this[string title]
        {
            get
            {
                SPList list = Find(title);
                if (list == null)
                {
                    throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + m_web.Url + "'.");
                }
                return list;
            }
        }

        /// <summary>
        /// The list with the id; throws SPException when there is none.
        /// </summary>
        public SPList this[Guid id]
        {
            get
            {
                SPList list = m_lists.Find(delegate(SPList l) { return l.ID == id; });
                if (list == null)
                {
                    throw new SPException("List does not exist.");
                }
                return list;
            }
        }

        public int Count
        {
            get { return m_lists.Count; }
        }

        /// <summary>
        /// Every list is shown; the stand-in does not trim by the current user's rights.
        /// </summary>
        public bool ListsForCurrentUser { get; set; }

        public bool IncludeRootFolder { get; set; }

        public SPList this[int index]
        {
            get { return m_lists[index]; }
        }

        public SPList TryGetList(string listTitle)
        {
            return Find(listTitle);
        }

        /// <summary>
        /// The "Site Assets" library, made when the web has none.
        /// </summary>
        public SPList EnsureSiteAssetsLibrary()
        {
            SPList list = m_lists.Find(delegate(SPList l) { return l.WebRelativeUrl == "SiteAssets"; });
            return list ?? Add("Site Assets", "", "SiteAssets", SPListTemplateType.DocumentLibrary);
        }

        /// <summary>
        /// The "Site Pages" library, made when the web has none.
        /// </summary>
        public SPList EnsureSitePagesLibrary()
        {
            SPList list = m_lists.Find(delegate(SPList l) { return l.WebRelativeUrl == "SitePages"; });
            return list ?? Add("Site Pages", "", "SitePages", SPListTemplateType.WebPageLibrary);
        }

        /// <summary>
        /// Creates a list from a template.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplate template)
        {
            // Only the template's Type is passed on here, so any feature or saved content that a
            // custom template carries is not applied, unlike in SharePoint.
            return Add(title, description, template.Type);
        }

        /// <summary>
        /// Creates a list at the URL (web-relative) with the template type.
        /// </summary>
        public Guid Add(string title, string description, string strUrl, string strFeatureId, int templateType, string docTemplateType)
        {
            // strFeatureId and docTemplateType are ignored in this stub; in SharePoint the feature
            // id picks the feature that defines the template, and docTemplateType picks a
            // library's document template. The overload below ignores them the same way.
            return Add(title, description, strUrl, (SPListTemplateType)templateType).ID;
        }

        /// <summary>
        /// Creates a list at the URL (web-relative) with the template type, shown on the quick launch as asked.
        /// </summary>
        public Guid Add(string title, string description, string strUrl, string strFeatureId, int templateType, string docTemplateType, SPListTemplate.QuickLaunchOptions quickLaunchOptions)
        {
            SPList list = Add(title, description, strUrl, (SPListTemplateType)templateType);
            if (quickLaunchOptions != SPListTemplate.QuickLaunchOptions.DefaultValue)
            {
                list.OnQuickLaunch = quickLaunchOptions == SPListTemplate.QuickLaunchOptions.On;
                list.Update();
            }
            return list.ID;
        }

        /// <summary>
        /// Removes the list with the id; throws SPException when there is none.
        /// </summary>
        public void Delete(Guid uniqueID)
        {
            SPList list = this[uniqueID];
            m_lists.Remove(list);
            list.RootFolder.Delete();
        }

        private SPList Find(string title)
        {
            return m_lists.Find(delegate(SPList l) { return string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase); });
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return m_lists.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// List templates (numbers as SharePoint's).
    /// </summary>
    public enum SPListTemplateType
    {
        InvalidType = -1,
        Invalid = -1,
        NoListTemplate = 0,
        GenericList = 100,
        DocumentLibrary = 101,
        Survey = 102,
        Links = 103,
        Announcements = 104,
        Contacts = 105,
        Events = 106,
        Tasks = 107,
        DiscussionBoard = 108,
        PictureLibrary = 109,
        DataSources = 110,
        WebTemplateCatalog = 111,
        UserInformation = 112,
        WebPartCatalog = 113,
        ListTemplateCatalog = 114,
        XMLForm = 115,
        MasterPageCatalog = 116,
        NoCodeWorkflows = 117,
        WorkflowProcess = 118,
        WebPageLibrary = 119,
        CustomGrid = 120,
        SolutionCatalog = 121,
        NoCodePublic = 122,
        ThemeCatalog = 123,
        DesignCatalog = 124,
        AppDataCatalog = 125,
        DataConnectionLibrary = 130,
        WorkflowHistory = 140,
        GanttTasks = 150,
        Posts = 301,
        Comments = 302,
        Categories = 303
    }
}
