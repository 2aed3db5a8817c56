// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The web's folders and files, sub webs, site columns, content types, cultures and look.
    /// </summary>
    public partial class SPWeb
    {
        private SPFolder m_rootFolder;
        private SPFieldCollection m_siteFields;
        private SPContentTypeCollection m_contentTypes;
        private readonly Hashtable m_allProperties = new Hashtable();
        private readonly List<CultureInfo> m_supportedUICultures = new List<CultureInfo>();
        private readonly SPUserResource m_titleResource = new SPUserResource();
        private readonly SPUserResource m_descriptionResource = new SPUserResource();
        private SPRegionalSettings m_regionalSettings;
        private CultureInfo m_locale;
        private string m_masterUrl;
        private string m_customMasterUrl;
        private string m_alternateCssUrl = "";
        private string m_siteLogoUrl = "";
        private int m_uiVersion = 15;
        private bool m_uiVersionConfigurationEnabled;
        private bool m_isMultilingual;
        private bool m_enableMinimalDownload;
        private bool m_provisioned = true;

        /// <summary>
        /// The web's root folder; lists' folders are below it.
        /// </summary>
        public SPFolder RootFolder
        {
            get
            {
                if (m_rootFolder == null)
                {
                    m_rootFolder = new SPFolder(this, null, Name, true);
                }
                return m_rootFolder;
            }
        }

        public SPFileCollection Files
        {
            get { return RootFolder.Files; }
        }

        public SPFolderCollection Folders
        {
            get { return RootFolder.SubFolders; }
        }

        /// <summary>
        /// The last part of the web's URL; "" for the root web of a site at "/".
        /// </summary>
        public string Name
        {
            get { return SPFileCollection.LeafName(m_serverRelativeUrl); }
        }

        /// <summary>
        /// The folder at the URL (server-relative, web-relative or absolute); Exists is false when there is none.
        /// </summary>
        public SPFolder GetFolder(string strUrl)
        {
            string[] parts = RelativeParts(strUrl);
            SPFolder folder = RootFolder;
            foreach (string part in parts)
            {
                SPFolder next = folder.FindSubFolder(part);
                if (next == null)
                {
                    return new SPFolder(this, folder, parts[parts.Length - 1], false);
                }
                folder = next;
            }
            return folder;
        }

        public SPFolder GetFolder(Guid uniqueId)
        {
            SPFolder found = FindFolder(RootFolder, uniqueId);
            return found ?? new SPFolder(this, RootFolder, uniqueId.ToString(), false);
        }

        /// <summary>
        /// The file at the URL (server-relative, web-relative or absolute); Exists is false when there is none.
        /// </summary>
        public SPFile GetFile(string strUrl)
        {
            string[] parts = RelativeParts(strUrl);
            if (parts.Length == 0)
            {
                return new SPFile(this, RootFolder, "", false);
            }
            SPFolder folder = RootFolder;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                SPFolder next = folder.FindSubFolder(parts[i]);
                if (next == null)
                {
                    return new SPFile(this, new SPFolder(this, folder, parts[i], false), parts[parts.Length - 1], false);
                }
                folder = next;
            }
            SPFile file = folder.FindFile(parts[parts.Length - 1]);
            return file ?? new SPFile(this, folder, parts[parts.Length - 1], false);
        }

        /// <summary>
        /// The text of the file at the URL; throws FileNotFoundException when there is none.
        /// </summary>
        public string GetFileAsString(string strUrl)
        {
            SPFile file = GetFile(strUrl);
            if (!file.Exists)
            {
                throw new FileNotFoundException("The file " + strUrl + " does not exist.");
            }
            using (StreamReader reader = new StreamReader(file.OpenBinaryStream(), Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The file or folder at the URL; throws FileNotFoundException when there is neither.
        /// </summary>
        public object GetFileOrFolderObject(string strUrl)
        {
            SPFile file = GetFile(strUrl);
            if (file.Exists)
            {
                return file;
            }
            SPFolder folder = GetFolder(strUrl);
            if (folder.Exists)
            {
                return folder;
            }
            throw new FileNotFoundException("The file or folder " + strUrl + " does not exist.");
        }

        /// <summary>
        /// The list whose root folder is the URL or holds it; throws FileNotFoundException when there is none.
        /// </summary>
        public SPList GetList(string strUrl)
        {
            string path = "/" + string.Join("/", RelativeParts(strUrl));
            SPList best = null;
            foreach (SPList list in m_lists)
            {
                string listPath = "/" + list.WebRelativeUrl.Trim('/');
                if ((string.Equals(path, listPath, StringComparison.OrdinalIgnoreCase) || path.StartsWith(listPath + "/", StringComparison.OrdinalIgnoreCase))
                    && (best == null || listPath.Length > best.WebRelativeUrl.Length + 1))
                {
                    best = list;
                }
            }
            if (best == null)
            {
                throw new FileNotFoundException("<nativehr>0x80070002</nativehr><nativestack></nativestack>There is no Web named \"" + strUrl + "\".");
            }
            return best;
        }

        /// <summary>
        /// The gallery of the type; throws SPException when the web has none.
        /// </summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            SPWeb root = m_site.RootWeb;
            foreach (SPList list in root.Lists)
            {
                if (list.BaseTemplate == typeCatalog)
                {
                    return list;
                }
            }
            throw new SPException("The catalog of type " + typeCatalog + " does not exist in this site.");
        }

        public SPList SiteUserInfoList
        {
            get { return m_site.RootWeb.GetCatalog(SPListTemplateType.UserInformation); }
        }

        /// <summary>
        /// The folder that will hold a file added at the URL; folders on the way are made.
        /// </summary>
        internal SPFolder GetParentFolderForAdd(string url)
        {
            string[] parts = RelativeParts(url);
            SPFolder folder = RootFolder;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                folder = folder.AddSubFolder(parts[i]);
            }
            return folder;
        }

        /// <summary>
        /// The parts of a URL below this web: an absolute or server-relative URL loses the web's path.
        /// </summary>
        private string[] RelativeParts(string url)
        {
            string path = (url ?? "").Replace('\\', '/');
            Uri absolute;
            if (path.Contains("://") && Uri.TryCreate(path, UriKind.Absolute, out absolute))
            {
                path = Uri.UnescapeDataString(absolute.AbsolutePath);
            }
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                path = path.Substring(0, query);
            }
            string web = m_serverRelativeUrl.TrimEnd('/');
            if (path.StartsWith("/"))
            {
                if (web.Length > 0 && (string.Equals(path.TrimEnd('/'), web, StringComparison.OrdinalIgnoreCase)))
                {
                    path = "";
                }
                else if (web.Length > 0 && path.StartsWith(web + "/", StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Substring(web.Length + 1);
                }
            }
            return path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static SPFolder FindFolder(SPFolder folder, Guid uniqueId)
        {
            if (folder.UniqueId == uniqueId)
            {
                return folder;
            }
            foreach (SPFolder sub in folder.SubFolderList)
            {
                SPFolder found = FindFolder(sub, uniqueId);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The sub webs directly below this web.
        /// </summary>
        public SPWebCollection Webs
        {
            get { return new SPWebCollection(m_site.ChildWebs(this), this); }
        }

        public SPWebCollection GetSubwebsForCurrentUser()
        {
            // All direct sub webs are returned with no filtering by permission, unlike SharePoint,
            // which gives only the sub webs the current user may access.
            return Webs;
        }

        /// <summary>
        /// The web's own site columns.
        /// </summary>
        public SPFieldCollection Fields
        {
            get
            {
                if (m_siteFields == null)
                {
                    m_siteFields = new SPFieldCollection(this);
                }
                return m_siteFields;
            }
        }

        /// <summary>
        /// The site columns of this web and its parents.
        /// </summary>
        public SPFieldCollection AvailableFields
        {
            get
            {
                SPFieldCollection available = new SPFieldCollection(this, true);
                for (SPWeb web = this; web != null; web = web.ParentWeb)
                {
                    foreach (SPField siteField in web.Fields)
                    {
                        if (!available.Contains(siteField.Id))
                        {
                            available.AddView(siteField);
                        }
                    }
                }
                return available;
            }
        }

        /// <summary>
        /// The web's own content types; a root web starts with the built-in ones.
        /// </summary>
        public SPContentTypeCollection ContentTypes
        {
            get
            {
                if (m_contentTypes == null)
                {
                    m_contentTypes = new SPContentTypeCollection(this);
                    if (IsRootWeb)
                    {
                        AddBuiltInContentType(SPBuiltInContentTypeId.System, "System", true);
                        AddBuiltInContentType(SPBuiltInContentTypeId.Item, "Item", false);
                        AddBuiltInContentType(SPBuiltInContentTypeId.Document, "Document", false);
                        AddBuiltInContentType(SPBuiltInContentTypeId.XMLDocument, "Form", false);
                        AddBuiltInContentType(SPBuiltInContentTypeId.WikiDocument, "Wiki Page", false);
                        AddBuiltInContentType(SPBuiltInContentTypeId.LinkToDocument, "Link to a Document", false);
                        AddBuiltInContentType(SPBuiltInContentTypeId.Folder, "Folder", false);
                        AddBuiltInContentType(SPBuiltInContentTypeId.Discussion, "Discussion", false);
                    }
                }
                return m_contentTypes;
            }
        }

        /// <summary>
        /// The content types of this web and its parents.
        /// </summary>
        public SPContentTypeCollection AvailableContentTypes
        {
            get
            {
                List<SPContentType> available = new List<SPContentType>();
                for (SPWeb web = this; web != null; web = web.ParentWeb)
                {
                    available.AddRange(web.ContentTypes);
                }
                return new SPContentTypeCollection(this, available);
            }
        }

        public Hashtable AllProperties
        {
            get
            {
                // As in SharePoint, what is kept through Properties (keys lower-cased) is among all the properties.
                foreach (System.Collections.DictionaryEntry property in m_properties)
                {
                    m_allProperties[property.Key] = property.Value;
                }
                return m_allProperties;
            }
        }

        public void SetProperty(object key, object value)
        {
            m_allProperties[key] = value;
        }

        public object GetProperty(object key)
        {
            return m_allProperties[key];
        }

        public void DeleteProperty(object key)
        {
            m_allProperties.Remove(key);
        }

        public SPUserResource TitleResource
        {
            get { return m_titleResource; }
        }

        public SPUserResource DescriptionResource
        {
            get { return m_descriptionResource; }
        }

        public CultureInfo Locale
        {
            get { return m_locale ?? CultureInfo.GetCultureInfo((int)(m_language == 0 ? 1033 : m_language)); }
            set { m_locale = value; }
        }

        public CultureInfo UICulture
        {
            get { return CultureInfo.GetCultureInfo((int)(m_language == 0 ? 1033 : m_language)); }
        }

        public IEnumerable<CultureInfo> SupportedUICultures
        {
            get
            {
                List<CultureInfo> cultures = new List<CultureInfo>();
                cultures.Add(UICulture);
                foreach (CultureInfo culture in m_supportedUICultures)
                {
                    if (!cultures.Contains(culture))
                    {
                        cultures.Add(culture);
                    }
                }
                return cultures;
            }
        }

        public void AddSupportedUICulture(CultureInfo cultureInfo)
        {
            if (!m_supportedUICultures.Contains(cultureInfo))
            {
                m_supportedUICultures.Add(cultureInfo);
            }
        }

        public void RemoveSupportedUICulture(CultureInfo cultureInfo)
        {
            m_supportedUICultures.Remove(cultureInfo);
        }

        public bool IsMultilingual
        {
            get { return m_isMultilingual; }
            set { m_isMultilingual = value; }
        }

        public SPRegionalSettings RegionalSettings
        {
            get
            {
                if (m_regionalSettings == null)
                {
                    m_regionalSettings = new SPRegionalSettings(this);
                }
                return m_regionalSettings;
            }
            set { m_regionalSettings = value; }
        }

        public string MasterUrl
        {
            get { return m_masterUrl ?? m_serverRelativeUrl.TrimEnd('/') + "/_catalogs/masterpage/seattle.master"; }
            set { m_masterUrl = value; }
        }

        public string CustomMasterUrl
        {
            get { return m_customMasterUrl ?? m_serverRelativeUrl.TrimEnd('/') + "/_catalogs/masterpage/seattle.master"; }
            set { m_customMasterUrl = value; }
        }

        public string AlternateCssUrl
        {
            get { return m_alternateCssUrl; }
            set { m_alternateCssUrl = value ?? ""; }
        }

        public string SiteLogoUrl
        {
            get { return m_siteLogoUrl; }
            set { m_siteLogoUrl = value ?? ""; }
        }

        public int UIVersion
        {
            get { return m_uiVersion; }
            set { m_uiVersion = value; }
        }

        public bool UIVersionConfigurationEnabled
        {
            get { return m_uiVersionConfigurationEnabled; }
            set { m_uiVersionConfigurationEnabled = value; }
        }

        public bool EnableMinimalDownload
        {
            get { return m_enableMinimalDownload; }
            set { m_enableMinimalDownload = value; }
        }

        /// <summary>
        /// False between creating a web without a template and applying one.
        /// </summary>
        public bool Provisioned
        {
            get { return m_provisioned; }
        }

        /// <summary>
        /// An app web is made from the APP template.
        /// </summary>
        public bool IsAppWeb
        {
            get { return m_webTemplate == "APP"; }
        }

        /// <summary>
        /// The numeric id of the web template (STS = 1, and so on for the ones the stand-in knows).
        /// </summary>
        public int WebTemplateId
        {
            get
            {
                // Templates outside this table give 0, and a web with no template gives -1,
                // whereas SharePoint gives the web template's own ID.
                switch (m_webTemplate)
                {
                    case "STS":
                        return 1;
                    case "MPS":
                        return 2;
                    case "WIKI":
                        return 4;
                    case "BLOG":
                        return 9;
                    case "BLANKINTERNET":
                        return 53;
                    case "CMSPUBLISHING":
                        return 39;
                    case "ENTERWIKI":
                        return 56;
                    default:
                        return m_webTemplate == null ? -1 : 0;
                }
            }
        }

        /// <summary>
        /// The list templates of the web: one per list template type the stand-in knows.
        /// </summary>
        public SPListTemplateCollection ListTemplates
        {
            // This stub returns a fixed built-in set whatever the web. SharePoint also lists the
            // templates that features and the List Template Gallery add.
            get { return SPListTemplateCollection.BuiltIn(); }
        }

        public string OriginalBaseUrl(string requestUrl)
        {
            return Url + "/";
        }

        /// <summary>
        /// The URL of the request without its query string.
        /// </summary>
        public static string OriginalBaseUrl(System.Web.HttpRequest request)
        {
            return request.Url.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// The stand-in keeps no themes: the CSS file name is only noted in the property bag.
        /// </summary>
        public void CustomizeCss(string cssFile)
        {
            m_allProperties["__CustomizedCss"] = cssFile;
        }

        /// <summary>
        /// Nothing to release: the state stays in the farm.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Applies a web template ("STS#0", ...) to a web that has none yet.
        /// </summary>
        public void ApplyWebTemplate(string strWebTemplate)
        {
            if (m_provisioned && m_webTemplate != null)
            {
                throw new SPException("A template has already been applied to this site.");
            }
            Provision(m_title, m_description, m_language, strWebTemplate, null, null, null);
            m_provisioned = true;
        }

        /// <summary>
        /// Runs a batch of Method elements. The stand-in knows Cmd=NewWebPage (a new page named Title.aspx in
        /// the list of SetList) and Cmd=Delete (the item ID of SetList); others answer with an error code.
        /// </summary>
        public string ProcessBatchData(string strBatchData)
        {
            XElement batch = XElement.Parse(strBatchData);
            List<XElement> methods = batch.Name.LocalName == "Method" ? new List<XElement> { batch } : new List<XElement>(batch.Elements("Method"));
            StringBuilder results = new StringBuilder("<Results>");
            foreach (XElement method in methods)
            {
                Dictionary<string, string> vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (XElement setVar in method.Elements("SetVar"))
                {
                    vars[(string)setVar.Attribute("Name")] = setVar.Value;
                }
                XElement setList = method.Element("SetList");
                string cmd;
                vars.TryGetValue("Cmd", out cmd);
                string code = "0";
                try
                {
                    SPList list = setList == null ? null : m_lists[new Guid(setList.Value)];
                    if (cmd == "NewWebPage" && list != null)
                    {
                        bool overwrite = vars.ContainsKey("Overwrite") && string.Equals(vars["Overwrite"], "true", StringComparison.OrdinalIgnoreCase);
                        string name = vars["Title"] + ".aspx";
                        SPFile existing = list.RootFolder.FindFile(name);
                        if (existing != null && overwrite)
                        {
                            existing.Delete();
                        }
                        list.RootFolder.Files.Add(name, SPTemplateFileType.StandardPage);
                    }
                    else if (cmd == "Delete" && list != null)
                    {
                        list.GetItemById(int.Parse(vars["ID"], CultureInfo.InvariantCulture)).Delete();
                    }
                    else
                    {
                        code = "-2147024809";
                    }
                }
                catch (Exception)
                {
                    code = "-2130575257";
                }
                results.Append("<Result ID=\"").Append((string)method.Attribute("ID")).Append("\" Code=\"").Append(code).Append("\"/>");
            }
            return results.Append("</Results>").ToString();
        }

        private void AddBuiltInContentType(SPContentTypeId id, string name, bool hidden)
        {
            SPContentType contentType = new SPContentType(id, this, null, name);
            contentType.Group = "_Hidden";
            contentType.Hidden = hidden;
            if (id != SPBuiltInContentTypeId.System)
            {
                contentType.FieldLinks.Add(new SPFieldLink(BuiltInTitleField()));
                contentType.Group = id == SPBuiltInContentTypeId.Folder ? "Folder Content Types" : id.IsChildOf(SPBuiltInContentTypeId.Document) ? "Document Content Types" : "List Content Types";
            }
            m_contentTypes.Add(contentType);
        }

        private SPField BuiltInTitleField()
        {
            if (!Fields.Contains(SPBuiltInFieldId.Title))
            {
                Fields.AddChecked(SPField.Create(Fields, SPBuiltInFieldId.Title, "Title", "Title", "Text"));
            }
            return Fields[SPBuiltInFieldId.Title];
        }

        internal void MarkUnprovisioned()
        {
            m_provisioned = false;
        }
    }
}
