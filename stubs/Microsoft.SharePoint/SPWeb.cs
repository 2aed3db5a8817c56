// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A web (site) of a site collection, kept in memory.
    /// </summary>
    public sealed partial class SPWeb : IDisposable
    {
        /// <summary>
        /// Each SPWeb object draws a new Guid when it is built, whereas SharePoint gives the web's
        /// stored ID, the same for every SPWeb opened on that web.
        /// </summary>
        private readonly Guid m_id = Guid.NewGuid();
        private readonly SPSite m_site;
        private readonly SPWeb m_parentWeb;
        private readonly string m_serverRelativeUrl;
        private readonly SPListCollection m_lists;
        private readonly SPPropertyBag m_properties = new SPPropertyBag();
        private readonly SPFeatureCollection m_features;
        private readonly SPUserCollection m_siteUsers;
        private readonly SPGroupCollection m_siteGroups;
        private readonly SPRoleDefinitionCollection m_roleDefinitions;
        private string m_title;
        private string m_description;
        private string m_webTemplate;
        private short m_configuration;
        private uint m_language;
        private bool m_allowUnsafeUpdates;
        private SPGroup m_associatedOwnerGroup;
        private SPGroup m_associatedMemberGroup;
        private SPGroup m_associatedVisitorGroup;

        internal SPWeb(SPSite site, SPWeb parentWeb, string serverRelativeUrl)
        {
            m_site = site;
            m_parentWeb = parentWeb;
            m_serverRelativeUrl = serverRelativeUrl;
            m_lists = new SPListCollection(this);
            m_features = new SPFeatureCollection(this, SPFeatureScope.Web);
            m_roleDefinitions = new SPRoleDefinitionCollection(this);
            // Users and groups belong to the site collection: sub webs share the root web's.
            m_siteUsers = parentWeb == null ? new SPUserCollection(site) : parentWeb.SiteUsers;
            m_siteGroups = parentWeb == null ? new SPGroupCollection(site) : parentWeb.SiteGroups;
        }

        public Guid ID
        {
            get { return m_id; }
        }

        public SPSite Site
        {
            get { return m_site; }
        }

        public SPWeb ParentWeb
        {
            get { return m_parentWeb; }
        }

        public bool IsRootWeb
        {
            get { return m_parentWeb == null; }
        }

        /// <summary>
        /// The title in the web's language: the value of TitleResource for it, once set.
        /// </summary>
        public string Title
        {
            get { return m_titleResource.GetValueForUICulture(UICulture) ?? m_title; }
            set { m_title = value; m_titleResource.SetValueForUICulture(UICulture, value); }
        }

        public string Description
        {
            get { return m_descriptionResource.GetValueForUICulture(UICulture) ?? m_description; }
            set { m_description = value; m_descriptionResource.SetValueForUICulture(UICulture, value); }
        }

        /// <summary>
        /// Absolute URL of the web.
        /// </summary>
        public string Url
        {
            get { return m_site.WebApplication.Authority + (m_serverRelativeUrl == "/" ? "" : m_serverRelativeUrl); }
        }

        public string ServerRelativeUrl
        {
            get { return m_serverRelativeUrl; }
        }

        /// <summary>
        /// Name of the web template, e.g. "STS" for STS#0.
        /// </summary>
        public string WebTemplate
        {
            get { return m_webTemplate; }
        }

        /// <summary>
        /// Configuration of the web template, e.g. 0 for STS#0.
        /// </summary>
        public short Configuration
        {
            get { return m_configuration; }
        }

        public uint Language
        {
            get { return m_language; }
        }

        public bool AllowUnsafeUpdates
        {
            get { return m_allowUnsafeUpdates; }
            set { m_allowUnsafeUpdates = value; }
        }

        public SPListCollection Lists
        {
            get { return m_lists; }
        }

        public SPPropertyBag Properties
        {
            get { return m_properties; }
        }

        public SPFeatureCollection Features
        {
            get { return m_features; }
        }

        public SPUserCollection SiteUsers
        {
            get { return m_siteUsers; }
        }

        public SPGroupCollection SiteGroups
        {
            get { return m_siteGroups; }
        }

        public SPRoleDefinitionCollection RoleDefinitions
        {
            get { return m_roleDefinitions; }
        }

        public SPGroup AssociatedOwnerGroup
        {
            get { return m_associatedOwnerGroup; }
            set { m_associatedOwnerGroup = value; }
        }

        public SPGroup AssociatedMemberGroup
        {
            get { return m_associatedMemberGroup; }
            set { m_associatedMemberGroup = value; }
        }

        public SPGroup AssociatedVisitorGroup
        {
            get { return m_associatedVisitorGroup; }
            set { m_associatedVisitorGroup = value; }
        }

        /// <summary>
        /// The web is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }

        /// <summary>
        /// Nothing to release: the state stays in the farm.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Applies a web template: STS (team site) gets its libraries, the root web its catalogs,
        /// and every root web the role definitions, the owner and the associated groups.
        /// </summary>
        internal void Provision(string title, string description, uint language, string webTemplate, string ownerLogin, string ownerName, string ownerEmail)
        {
            m_language = language;
            Title = title;
            Description = description;
            string[] template = (webTemplate ?? "STS#0").Split('#');
            m_webTemplate = template[0];
            m_configuration = template.Length > 1 ? short.Parse(template[1]) : (short)0;

            if (IsRootWeb)
            {
                m_roleDefinitions.Add(new SPRoleDefinition("Full Control", SPRoleType.Administrator));
                m_roleDefinitions.Add(new SPRoleDefinition("Design", SPRoleType.WebDesigner));
                m_roleDefinitions.Add(new SPRoleDefinition("Edit", SPRoleType.Editor));
                m_roleDefinitions.Add(new SPRoleDefinition("Contribute", SPRoleType.Contributor));
                m_roleDefinitions.Add(new SPRoleDefinition("Read", SPRoleType.Reader));
                m_roleDefinitions.Add(new SPRoleDefinition("Limited Access", SPRoleType.Guest));

                // first, so that each user added, the owner too, gets an item in it
                m_lists.Add("User Information List", "", "_catalogs/users", SPListTemplateType.UserInformation);
                m_siteUsers.Add(ownerLogin, ownerEmail, ownerName, "");
                SPUser owner = m_siteUsers[ownerLogin];
                owner.IsSiteAdmin = true;

                m_associatedOwnerGroup = AddAssociatedGroup(title + " Owners", owner, SPRoleType.Administrator);
                m_associatedMemberGroup = AddAssociatedGroup(title + " Members", owner, SPRoleType.Editor);
                m_associatedVisitorGroup = AddAssociatedGroup(title + " Visitors", owner, SPRoleType.Reader);
                m_associatedOwnerGroup.AddUser(owner);

                m_lists.Add("Master Page Gallery", "", "_catalogs/masterpage", SPListTemplateType.MasterPageCatalog);
                m_lists.Add("Web Part Gallery", "", "_catalogs/wp", SPListTemplateType.WebPartCatalog);
                m_lists.Add("List Template Gallery", "", "_catalogs/lt", SPListTemplateType.ListTemplateCatalog);
                m_lists.Add("Solution Gallery", "", "_catalogs/solutions", SPListTemplateType.SolutionCatalog);
                m_lists.Add("Theme Gallery", "", "_catalogs/theme", SPListTemplateType.ThemeCatalog);
                m_lists.Add("Composed Looks", "", "_catalogs/design", SPListTemplateType.DesignCatalog);
            }
            if (m_webTemplate == "STS")
            {
                m_lists.Add("Documents", "", "Shared Documents", SPListTemplateType.DocumentLibrary);
                m_lists.Add("Site Assets", "", "SiteAssets", SPListTemplateType.DocumentLibrary);
                m_lists.Add("Site Pages", "", "SitePages", SPListTemplateType.WebPageLibrary);
            }
        }

        private SPGroup AddAssociatedGroup(string name, SPUser owner, SPRoleType role)
        {
            m_siteGroups.Add(name, owner, null, "");
            SPGroup group = m_siteGroups[name];
            SPRoleAssignment assignment = new SPRoleAssignment(group);
            assignment.RoleDefinitionBindings.Add(RoleDefinitions.GetByType(role));
            RoleAssignments.Add(assignment);
            return group;
        }
    }
}
