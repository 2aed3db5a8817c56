/*
 * Runs list and library actions through ProvisioningTests.Provision and checks the dumped lists,
 * their settings, their folders and the action results. Lists with ListType 100 are dumped under
 * /Lists/ and libraries at the web root, unless the Url already holds a path. NavigationHandler is
 * named by its assembly-qualified type in a definition, and the provisioning code reaches it only
 * for lists where IsEnabled returns true. It records what it receives in a root folder property,
 * so the dump shows what was passed in.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System.Collections.Generic;
    using BrineRia.SharePointExtensions.Provisioning.Actions;
    using Microsoft.SharePoint;
    using Xunit;

    /// <summary>
    /// A metadata navigation handler as a definition names one: enabled for libraries, it keeps what it is given in a list property.
    /// </summary>
    public sealed class NavigationHandler : IListMetadataNavigationSettingsHandler
    {
        /// <summary>
        /// Only document libraries are enabled, so the generic list Notes is refused with a
        /// message.
        /// </summary>
        public bool IsEnabled(SPList list)
        {
            return list.BaseType == SPBaseType.DocumentLibrary;
        }

        /// <summary>
        /// Joins the hierarchy fields, then " | ", then the key filters, or "none" when
        /// keyFilterFields is null. A definition with NavigationHierarchies="Category;Year" and no
        /// KeyFilters gives "Category,Year | none".
        /// </summary>
        public bool SetMetadataNavigationSettings(SPList list, IList<string> hierarchyFields, IList<string> keyFilterFields)
        {
            list.RootFolder.Properties["navigation"] = string.Join(",", hierarchyFields) + " | " + (keyFilterFields == null ? "none" : string.Join(",", keyFilterFields));
            return true;
        }
    }

    /// <summary>
    /// Lists and libraries, run through the provisioning feature as the host joins it.
    /// </summary>
    public class ProvisioningListTests
    {
        [Fact]
        public void ListsLibrariesAndFoldersGetTheirSettingsAndPropertiesAndASecondRunChangesNothing()
        {
            // The folder counts as the list's single item. The library at the end shows that
            // WebFolder creates a folder at the web root and not in a list.
            string output = ProvisioningTests.Provision("<Actions><a:Lists>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\" Description=\"All projects\" OnQuicklaunch=\"true\">"
                + "<a:ListVersioning Major=\"true\" MajorLimit=\"10\"/><a:ListApproval EnableModeration=\"true\"/>"
                + "<a:ListConfiguration EnableAttachments=\"false\"/><a:ListProperties owner=\"sales\"/>"
                + "<a:ListFolder><a:Folder Name=\"2024\" Title=\"Year 2024\"><a:FolderProperty Key=\"year\" Value=\"2024\"/></a:Folder></a:ListFolder></a:List>"
                + "<a:DocumentLibrary Url=\"Contracts\" Title=\"Contracts\"><a:ListVersioning Major=\"true\" Minor=\"true\" MinorLimit=\"3\"/>"
                + "<a:ListApproval ForceCheckout=\"true\"/><a:ListOpenBehaviour OpenInClient=\"false\"/></a:DocumentLibrary>"
                + "</a:Lists><a:WebFolder><a:Folder Name=\"Scripts\"><a:FolderProperty Key=\"kind\" Value=\"js\"/></a:Folder></a:WebFolder></Actions>", true);
            // Versioning with MajorLimit shows as "versioning major-limit 10", EnableModeration as
            // approval, and EnableAttachments="false" as no-attachments. Each ListProperties
            // attribute becomes a root folder property.
            Assert.Contains("list \"Projects\" GenericList items 1 quicklaunch\n      url /Lists/Projects description \"All projects\"\n"
                + "      settings versioning major-limit 10 approval no-attachments\n      property owner = sales", output);
            Assert.Contains("folder /Lists/Projects/2024\n        property year = 2024", output);
            // The folder's Title attribute is set as the folder item's Title field.
            Assert.Contains("Title = Year 2024", output);
            // Minor versions with MinorLimit, ForceCheckout and OpenInClient="false" show as
            // minor-versions, minor-limit 3, checkout and open-in-browser.
            Assert.Contains("url /Contracts\n      settings versioning minor-versions minor-limit 3 checkout open-in-browser", output);
            Assert.Contains("Result of action ListProperties: [Updated]", output);
            Assert.Contains("Result of action ListProperties: [NoChange]", output);
            Assert.Contains("Result of action ListFolder: [NoChange]", output);
            Assert.Contains("    folder /Scripts\n      property kind = js", output);
        }

        [Fact]
        public void TheListUrlAndTemplateComeFromListTypeOrTemplateName()
        {
            // The last Tasks entry has no template: it finds the list already made by Url and only
            // retitles it, which is why the dump shows "Renamed". The template name "tasks", the
            // ListType and the numeric Template all resolve to list types.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:List Url=\"Tasks\" Template=\"tasks\" Title=\"Team tasks\"/>"
                + "<a:List Url=\"Specs\" ListType=\"101\" Title=\"Specs\"/>"
                + "<a:List Url=\"Archive/Old\" ListType=\"100\" Title=\"Old\"/>"
                + "<a:Library Url=\"Reports\" Template=\"109\" Title=\"Reports\"/>"
                + "<a:List Url=\"Tasks\" Title=\"Renamed\"/>"
                + "<a:PromotedLinkList Url=\"Links\" Title=\"Links\"/>"
                + "</Actions>", false);
            Assert.Contains("list \"Renamed\" Tasks items 0\n      url /Lists/Tasks", output);
            Assert.Contains("list \"Specs\" DocumentLibrary items 0\n      url /Specs", output);
            // A Url holding a path is kept as given and is not put under /Lists.
            Assert.Contains("list \"Old\" GenericList items 0\n      url /Archive/Old", output);
            Assert.Contains("list \"Reports\" PictureLibrary items 0\n      url /Reports", output);
            // A template with no name in the dump is shown by its number.
            Assert.Contains("list \"Links\" 170 items 0\n      url /Links", output);
        }

        [Fact]
        public void VersionLimitsNeedVersioningAndMinorVersionsNeedALibrary()
        {
            // On a generic list, Minor and MajorLimit without Major leave no versioning setting,
            // and only OpenInDialog="false" shows, as forms-as-pages. The library keeps minor
            // versions and their limit, but MajorLimit is dropped because Major is false.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:List Url=\"Notes\" ListType=\"100\" Title=\"Notes\"><a:ListVersioning Minor=\"true\" MajorLimit=\"4\"/>"
                + "<a:ListOpenBehaviour OpenInDialog=\"false\" OpenInClient=\"false\"/></a:List>"
                + "<a:DocumentLibrary Url=\"Drafts\" Title=\"Drafts\"><a:ListVersioning Major=\"false\" Minor=\"true\" MajorLimit=\"4\" MinorLimit=\"2\"/></a:DocumentLibrary>"
                + "</Actions>", false);
            Assert.Contains("url /Lists/Notes\n      settings forms-as-pages\n", output);
            Assert.Contains("url /Drafts\n      settings minor-versions minor-limit 2\n", output);
        }

        [Fact]
        public void ListsAndFoldersThatAreNotThereAreSkippedOrMoved()
        {
            // The publishing libraries do not exist on this site, so their actions are skipped;
            // the sweep tests show them found once publishing is activated. The catalog action
            // finds an existing catalog instead of creating one. A missing ExistingFolder is
            // skipped. Photos is created with one folder and then moved; the second move names the
            // old Url, finds nothing and leaves no trace.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:StyleLibrary><a:ListProperty Key=\"k\" Value=\"v\"/></a:StyleLibrary>"
                + "<a:PublishingPagesLibrary><a:ListProperty Key=\"k\" Value=\"v\"/></a:PublishingPagesLibrary>"
                + "<a:CatalogLibrary CatalogType=\"124\"><a:ListProperty Key=\"look\" Value=\"1\"/></a:CatalogLibrary>"
                + "<a:ExistingList Url=\"Shared Documents\"><a:ListFolder><a:ExistingFolder Name=\"None\"/></a:ListFolder></a:ExistingList>"
                + "<a:PictureLibrary Url=\"Photos\" Title=\"Photos\"><a:Folders><a:Folder Name=\"Summer\"/></a:Folders></a:PictureLibrary>"
                + "<a:List-Move Url=\"Photos\" ToUrl=\"Pictures\"/><a:List-Move Url=\"Photos\" ToUrl=\"Elsewhere\"/>"
                + "</Actions>", false);
            Assert.Contains("Result of action StyleLibrary: [Skipped]", output);
            Assert.Contains("Result of action PublishingPagesLibrary: [Skipped]", output);
            Assert.Contains("list \"Composed Looks\" DesignCatalog items 0\n      url /_catalogs/design\n      property look = 1", output);
            Assert.Contains("Result of action ExistingFolder: [Skipped]", output);
            // The moved library keeps its items, and its folder moves with it.
            Assert.Contains("list \"Photos\" PictureLibrary items 1\n      url /Pictures", output);
            Assert.Contains("folder /Pictures/Summer", output);
            Assert.Contains("Result of action List-Move: [Updated] Moved list Photos", output);
            Assert.DoesNotContain("Elsewhere", output);
        }

        [Fact]
        public void LoopListsTakesTheTemplateAndLeavesHiddenAndSystemListsOut()
        {
            // The first loop takes only document libraries: Shared Documents gets the property,
            // while the hidden library and SitePages do not. The second loop takes system lists
            // only with IncludeSystem, and only those that pass IncludeList: the master page
            // gallery matches, the web part gallery does not.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:DocumentLibrary Url=\"Hidden\" Title=\"Hidden\"><a:ListConfiguration Hidden=\"true\"/></a:DocumentLibrary>"
                + "<a:LoopLists Template=\"DocumentLibrary\"><a:ListProperty Key=\"looped\" Value=\"1\"/></a:LoopLists>"
                + "<a:LoopLists IncludeSystem=\"true\"><IncludeList><c:IsListTemplate Template=\"MasterPageCatalog\"/></IncludeList><a:ListProperty Key=\"system\" Value=\"1\"/></a:LoopLists>"
                + "</Actions>", false);
            Assert.Contains("url /Shared Documents\n      property looped = 1", output);
            // The hidden library's dump goes straight from its settings to its fields, without the
            // looped property.
            Assert.Contains("url /Hidden\n      settings hidden\n      field", output);
            Assert.DoesNotContain("url /SitePages\n      property looped", output);
            Assert.Contains("url /_catalogs/masterpage\n      property system = 1", output);
            Assert.DoesNotContain("url /_catalogs/wp\n      property system", output);
        }

        [Fact]
        public void ListFormsAreFoundCopiedUnderANewNameOrRefused()
        {
            // An existing form gives NoChange. A Url copies the form under the new name and makes
            // it the list's edit form page. An unknown Type fails, and OnError="warn" lifts the
            // failure to [Warn] on ExistingList.
            string output = ProvisioningTests.Provision("<Actions><a:ExistingList Url=\"Shared Documents\">"
                + "<a:ListForm Type=\"Display\"/><a:ListForm Type=\"EditForm\" Url=\"MyEdit.aspx\"/><a:ListForm Type=\"Bad\" OnError=\"warn\"/>"
                + "</a:ExistingList></Actions>", true);
            Assert.Contains("Result of action ListForm: [NoChange]", output);
            Assert.Contains("settings PAGE_EDITFORM /Shared Documents/Forms/MyEdit.aspx", output);
            Assert.Contains("file /Shared Documents/Forms/MyEdit.aspx", output);
            Assert.Contains("Result of action ExistingList: [Warn]", output);
        }
    
        [Fact]
        public void MetadataNavigationGoesToTheNamedHandlerForListsWhereItIsEnabled()
        {
            // The handler is named by its assembly-qualified type so the provisioning code can
            // load it.
            string handler = " HandlerType=\"" + typeof(NavigationHandler).AssemblyQualifiedName + "\"";
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:ExistingList Url=\"Shared Documents\"><a:List-MetadataNavigation" + handler + " NavigationHierarchies=\"Category;Year\"/></a:ExistingList>"
                + "<a:List Url=\"Notes\" ListType=\"100\" Title=\"Notes\"><a:List-MetadataNavigation" + handler + " KeyFilters=\"Year\"/></a:List>"
                + "<a:ExistingList Url=\"SiteAssets\"><a:List-MetadataNavigation/></a:ExistingList>"
                + "</Actions>", false);
            // No KeyFilters were given, so the handler received null and wrote "none".
            Assert.Contains("url /Shared Documents\n      property navigation = Category,Year | none", output);
            Assert.Contains("Result of action List-MetadataNavigation: [Updated] MDN settings were set into the list 'Documents'.", output);
            Assert.Contains("MetadataNavigationSettings are not enabled for the list 'Notes'.", output);
            // A List-MetadataNavigation without HandlerType fails and writes no property.
            Assert.Contains("HandlerType (IListMetadataNavigationSettingsHandler) must be specified.", output);
            Assert.DoesNotContain("url /SiteAssets\n      property", output);
        }
    }
}
