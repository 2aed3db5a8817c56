/*
 * Maps rule names to .NET types and creates rule objects from them. One shared finder is built
 * lazily under a lock, and building it registers a fixed list of built-in action, condition, value
 * and parameter types under the names found in their setup attributes. Init(assemblies) can later
 * scan extension assemblies and register their attributed types, optionally under a prefix that
 * applies to the whole assembly. Registration and lookup both build keys of the form Kind.name
 * through GetRuleKey, and these keys compare without regard to case. CreateRule looks up a key,
 * instantiates the matching type with its parameterless constructor and assigns the supplied
 * property values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Permissions;

using Microsoft.SharePoint;

using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Values;
using BrineRia.SharePointExtensions.Provisioning.Parameters;


namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    /// <summary>
    /// Registry of rule types keyed by kind and name. The first type registered for a key keeps
    /// that key, so the order of registration decides which type wins a name that is used twice.
    /// </summary>
    [SuppressMessage("Microsoft.Globalization", "CA1303")]
    internal sealed class RuleFinder
    {
        /// <summary>
        /// Shared by every instance. Most calls test the level flag first, so no message text is
        /// formatted when that level is switched off.
        /// </summary>
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(RuleFinder));
        /// <summary>
        /// Added after an assembly's prefix, so a rule named Log in an assembly with prefix ext is
        /// registered and looked up as ext:Log.
        /// </summary>
        private const string PrefixSeparator = ":";

        /// <summary>
        /// Assigned only after a finder has completed Init. A caller of GetInstance therefore never
        /// gets a registry that is still being filled.
        /// </summary>
        private static RuleFinder s_finder = null;
        private static readonly object s_finderLock = new object();

        /// <summary>
        /// Returns the shared finder and creates it on the first call. The null check and the
        /// creation both run under s_finderLock, so concurrent first calls build a single finder
        /// between them. If Init throws, the exception leaves this method, s_finder stays null, and
        /// the next call starts over.
        /// </summary>
        internal static RuleFinder GetInstance()
        {
            lock (s_finderLock)
            {
                if (s_finder == null)
                {
                    // The new finder lives in a local until Init has finished, so the field
                    // changes from null directly to a complete finder. Init must not call
                    // GetInstance. The lock is re-entrant on the same thread, so such a call would
                    // find s_finder still null and start building another finder recursively.
                    RuleFinder finder = new RuleFinder();
                    finder.Init();
                    s_finder = finder;
                }
            }
            // Read outside the lock. When control reaches this line, the field has been set by
            // this call or an earlier one, because a failing Init leaves the method by exception.
            return s_finder;
        }

        /// <summary>
        /// Maps either the prefix including its separator, or the simple assembly name when there
        /// is no prefix, to the assembly's full name. FindRuleTypes searches the values to skip an
        /// assembly that has already been scanned.
        /// </summary>
        private IDictionary<string, string> m_ruleExtensions = null;
        /// <summary>
        /// Maps keys from GetRuleKey to the type that CreateRule instantiates. Entries are only
        /// ever added: they are never replaced or removed, so the first registration for a key is
        /// final.
        /// </summary>
        private IDictionary<string, Type> m_ruleTypes = null;
        /// <summary>
        /// Cleared at the start of FindRuleTypes. It stays true only until some assembly has passed
        /// the name filter in Init(assemblies).
        /// </summary>
        private bool isDefault = true;

        /// <summary>
        /// Both dictionaries use OrdinalIgnoreCase, so 'Condition.IsRootWeb' and
        /// 'condition.isrootweb' are the same key. A finder built with this constructor is empty
        /// until Init or Init(assemblies) runs. GetInstance makes the Init call itself, but other
        /// callers must make it.
        /// </summary>
        public RuleFinder()
        {
            m_ruleExtensions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            m_ruleTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True while the registry holds only what InitExplizit added. It becomes false as soon as
        /// FindRuleTypes is entered, even when that assembly is then skipped as already loaded.
        /// </summary>
        public bool IsDefault
        {
            get
            {
                return isDefault;
            }
        }

        /// <summary>
        /// Registers the built-in rule types, and GetInstance calls it once before publishing the
        /// finder. A repeated call adds nothing, because InspectType never overwrites a key that
        /// already exists.
        /// </summary>
        public void Init()
        {
            InitExplizit();
        }

        /// <summary>
        /// Registers each listed type with an empty prefix. A type's keys come from its setup
        /// attributes, not from the namespace it is declared in, and a listed type with no
        /// BaseSetupAttribute adds no key. These registrations happen before any extension scan, so
        /// an unprefixed extension type cannot take over a built-in name. Within this list, an
        /// earlier type keeps a name that a later type's attribute also uses.
        /// </summary>
        public void InitExplizit()
        {
            // Action types come first, but the order here only matters for name clashes. Whether a
            // type ends up as Action, Condition, Value or Parameter is decided by its attribute
            // class in InspectType.
            InspectType(typeof(EmptySetupAction));
            InspectType(typeof(CompositeSetupAction));
            InspectType(typeof(MultipleSetupAction));
            InspectType(typeof(ForLoopSetupAction));
            InspectType(typeof(ForeachFileLoopSetupAction));
            InspectType(typeof(ForeachLineLoopSetupAction));
            InspectType(typeof(ForeachLanguageLoopSetupAction));
            InspectType(typeof(ForeachElementLoopSetupAction));
            InspectType(typeof(ForeachDataRowLoopSetupAction));
            InspectType(typeof(LogSetupAction));
            // flow
            InspectType(typeof(ContextParametersSetupAction));
            InspectType(typeof(ContextSetupAction));
            InspectType(typeof(GeneralProvisioningSetupAction));
            InspectType(typeof(Actions.Admin.WebApplicationPropertiesSetupAction));
            // farm and web application
            InspectType(typeof(Actions.Admin.FarmSetupAction));
            InspectType(typeof(Actions.Admin.FarmPropertiesSetupAction));
            InspectType(typeof(Actions.Admin.WebApplicationSetupAction));
            InspectType(typeof(Actions.Admin.AnonymousWebApplicationSetupAction));
            InspectType(typeof(Actions.Admin.DesignerWebApplicationSetupAction));
            InspectType(typeof(Actions.Admin.BlockedFileExtensionsWebApplicationSetupAction));
            InspectType(typeof(Actions.Admin.LimitsWebApplicationSetupAction));
            InspectType(typeof(Actions.Admin.ManagedPathSetupAction));
            InspectType(typeof(Actions.Admin.EnableDocumentParsersSetupAction));
            InspectType(typeof(Actions.Admin.DisableDocumentParsersSetupAction));
            InspectType(typeof(PowershellScriptSetupAction));
            InspectType(typeof(SiteSetupAction));
            InspectType(typeof(ElevatedSiteSetupAction));
            InspectType(typeof(PortalConnectionSetupAction));
            InspectType(typeof(GeneralAuditSetupAction));
            InspectType(typeof(ContentTypeFieldsSetupAction));
            InspectType(typeof(ContentTypeFieldSetupAction));
            InspectType(typeof(DocIdFieldsSetupAction));
            // database
            InspectType(typeof(Actions.Admin.DatabaseSetupAction));
            InspectType(typeof(ContentTypeInfoSetupAction));
            InspectType(typeof(ContentTypeSettingsSetupAction));
            InspectType(typeof(ContentTypeFormsSetupAction));
            InspectType(typeof(GeneralContentTypeXmlDocumentSetupAction));
            InspectType(typeof(EventReceiversSetupAction));
            InspectType(typeof(GenericEventReceiverSetupAction));
            InspectType(typeof(RemoteEventReceiverSetupAction));
            InspectType(typeof(FeaturesSetupAction));
            InspectType(typeof(WebFeaturesSetupAction));
            InspectType(typeof(SiteFeaturesSetupAction));
            InspectType(typeof(ActivateFeatureSetupAction));
            InspectType(typeof(DeactivateFeatureSetupAction));
            InspectType(typeof(UpgradeFeatureSetupAction));
            InspectType(typeof(FeaturePropertiesSetupAction));
            InspectType(typeof(FeaturePropertiesRemoveSetupAction));
            // features of the farm and the web application
            InspectType(typeof(Actions.Admin.FarmFeaturesSetupAction));
            InspectType(typeof(Actions.Admin.WebApplicationFeaturesSetupAction));
            InspectType(typeof(AppPrincipalSetupAction));
            InspectType(typeof(AppPrincipalAppOnlyPolicySetupAction));
            InspectType(typeof(AppPrincipalSitePermissionsSetupAction));
            InspectType(typeof(AppPrincipalWebPermissionsSetupAction));
            InspectType(typeof(EnsureUserSetupAction));
            InspectType(typeof(HideUserSetupAction));
            InspectType(typeof(RemoveUserSetupAction));
            InspectType(typeof(GroupsSetupAction));
            InspectType(typeof(GenericGroupSetupAction));
            InspectType(typeof(PrefixGroupSetupAction));
            InspectType(typeof(RemoveGroupSetupAction));
            InspectType(typeof(RenameGroupSetupAction));
            InspectType(typeof(AddCurrentUserToGroupMembersSetupAction));
            InspectType(typeof(AddEveryoneToGroupMembersSetupAction));
            InspectType(typeof(GenericGroupMemberSetupAction));
            InspectType(typeof(RemoveUserFromGroupMembersSetupAction));
            InspectType(typeof(RemoveAllUsersFromGroupMembersSetupAction));
            // security
            InspectType(typeof(GeneralAppSetupAction));
            InspectType(typeof(GenericListContentTypesSetupAction));
            InspectType(typeof(ListContentTypeSetupAction));
            InspectType(typeof(RemoveListContentTypeSetupAction));
            InspectType(typeof(ListsSetupAction));
            InspectType(typeof(GenericLoopListsSetupAction));
            InspectType(typeof(GeneralListSetupAction));
            InspectType(typeof(GeneralLibrarySetupAction));
            InspectType(typeof(DocumentLibrarySetupAction));
            InspectType(typeof(PictureLibrarySetupAction));
            InspectType(typeof(WikiLibrarySetupAction));
            InspectType(typeof(InfopathLibrarySetupAction));
            InspectType(typeof(DiscussionBoardListSetupAction));
            InspectType(typeof(PromotedLinkListSetupAction));
            InspectType(typeof(ExistingListSetupAction));
            InspectType(typeof(BlogPostsListSetupAction));
            InspectType(typeof(BlogCommentsListSetupAction));
            InspectType(typeof(BlogCategoriesListSetupAction));
            InspectType(typeof(SitePagesLibrarySetupAction));
            InspectType(typeof(SiteAssetsLibrarySetupAction));
            InspectType(typeof(StyleLibrarySetupAction));
            InspectType(typeof(MasterPageCatalogSetupAction));
            InspectType(typeof(WebPartCatalogSetupAction));
            InspectType(typeof(DesignCatalogSetupAction));
            InspectType(typeof(ListTemplateCatalogSetupAction));
            InspectType(typeof(SolutionCatalogSetupAction));
            InspectType(typeof(GeneralCatalogLibrarySetupAction));
            InspectType(typeof(ListVersioningSetupAction));
            InspectType(typeof(ListOpenBehaviourSetupAction));
            InspectType(typeof(ListApprovalSetupAction));
            InspectType(typeof(ListConfigurationSetupAction));
            InspectType(typeof(ListInfoSetupAction));
            InspectType(typeof(ListFormSetupAction));
            InspectType(typeof(ListRenameSetupAction));
            InspectType(typeof(ListMetadataNavigationSetupAction));
            InspectType(typeof(ListPropertiesSetupAction));
            InspectType(typeof(ListPropertySetupAction));
            InspectType(typeof(ListFieldsSetupAction));
            InspectType(typeof(ListFieldSetupAction));
            InspectType(typeof(FieldRichtextSetupAction));
            InspectType(typeof(FieldChoicesSetupAction));
            InspectType(typeof(FieldDefaultValueSetupAction));
            InspectType(typeof(FieldInfoSetupAction));
            InspectType(typeof(FieldSettingsSetupAction));
            InspectType(typeof(FieldShowInSettingsSetupAction));
            InspectType(typeof(FieldConfigurationSetupAction));
            InspectType(typeof(FieldPropertiesSetupAction));
            InspectType(typeof(FieldJsLinkSetupAction));
            InspectType(typeof(ListFolderSetupAction));
            InspectType(typeof(WebRootFolderSetupAction));
            InspectType(typeof(FoldersSetupAction));
            InspectType(typeof(FolderSetupAction));
            InspectType(typeof(ExistingFolderSetupAction));
            InspectType(typeof(FolderPropertiesSetupAction));
            InspectType(typeof(FolderPropertySetupAction));
            InspectType(typeof(FilesSetupAction));
            InspectType(typeof(ListPagesSetupAction));
            InspectType(typeof(SitePagesSetupAction));
            InspectType(typeof(RootPagesSetupAction));
            InspectType(typeof(ViewPagesSetupAction));
            InspectType(typeof(PublishingPagesSetupAction));
            InspectType(typeof(SourceFileSetupAction));
            InspectType(typeof(TextFileSetupAction));
            InspectType(typeof(GhostedFileSetupAction));
            InspectType(typeof(ItemsSetupAction));
            InspectType(typeof(AllItemsSetupAction));
            InspectType(typeof(QueryItemsSetupAction));
            InspectType(typeof(QueryItemsOfContentTypeScanAction));
            InspectType(typeof(QueryFileTypeItemsScanAction));
            InspectType(typeof(QueryItemsInViewScanAction));
            InspectType(typeof(GeneralItemSetupAction));
            InspectType(typeof(FolderItemSetupAction));
            InspectType(typeof(FileItemSetupAction));
            InspectType(typeof(ExistingItemSetupAction));
            InspectType(typeof(ItemValuesSetupAction));
            InspectType(typeof(ItemValueSetupAction));
            InspectType(typeof(CopyItemsSetupAction));
            // items and scans
            InspectType(typeof(GeneralItemContentTypeSetupAction));
            InspectType(typeof(GeneralPageSetupAction));
            InspectType(typeof(PublishingPageSetupAction));
            InspectType(typeof(PageContentSetupAction));
            // files and pages
            InspectType(typeof(FilePropertiesSetupAction));
            InspectType(typeof(FilePropertySetupAction));
            InspectType(typeof(PagesSetupAction));
            InspectType(typeof(ExistingPageSetupAction));
            InspectType(typeof(QuicklaunchNavigationSetupAction));
            InspectType(typeof(TopbarNavigationSetupAction));
            InspectType(typeof(SearchNavigationSetupAction));
            InspectType(typeof(NavigationNodeSetupAction));
            InspectType(typeof(RemoveNavigationNodesSetupAction));
            InspectType(typeof(AnonymousAccessSetupAction));
            InspectType(typeof(GeneralRequestAccessSetupAction));
            InspectType(typeof(DisableRequestAccessSetupAction));
            InspectType(typeof(GenericRoleDefinitionsSetupAction));
            InspectType(typeof(GenericRoleDefinitionSetupAction));
            InspectType(typeof(RemoveRoleDefinitionSetupAction));
            InspectType(typeof(GenericRoleAssignmentsSetupAction));
            InspectType(typeof(GenericRoleAssignmentSetupAction));
            InspectType(typeof(AssociatedGroupRoleAssignmentSetupAction));
            InspectType(typeof(EveryoneRoleAssignmentSetupAction));
            InspectType(typeof(ContextRoleAssignmentSetupAction));
            InspectType(typeof(ViewsSetupAction));
            InspectType(typeof(GeneralViewSetupAction));
            InspectType(typeof(GanttViewSetupAction));
            InspectType(typeof(DatasheetViewSetupAction));
            InspectType(typeof(DefaultViewSetupAction));
            InspectType(typeof(ExistingViewSetupAction));
            InspectType(typeof(ViewInfoSetupAction));
            InspectType(typeof(ViewDefaultSetupAction));
            InspectType(typeof(ViewFieldsSetupAction));
            InspectType(typeof(ViewFieldSetupAction));
            InspectType(typeof(ViewJsLinkSetupAction));
            InspectType(typeof(GenericWebContentTypesSetupAction));
            InspectType(typeof(WebContentTypeSetupAction));
            InspectType(typeof(WebPropertiesSetupAction));
            InspectType(typeof(GenericWebPropertySetupAction));
            InspectType(typeof(SearchCenterUrlWebPropertySetupAction));
            InspectType(typeof(LoopAllWebsSetupAction));
            InspectType(typeof(LoopSubWebsSetupAction));
            InspectType(typeof(WebSetupAction));
            InspectType(typeof(ExistingWebSetupAction));
            InspectType(typeof(ElevatedWebSetupAction));
            InspectType(typeof(RootWebSetupAction));
            InspectType(typeof(WebInfoSetupAction));
            InspectType(typeof(WebTemplateSetupAction));
            InspectType(typeof(WebFieldsSetupAction));
            InspectType(typeof(WebFieldSetupAction));
            InspectType(typeof(WebMinimalDownloadSetupAction));
            InspectType(typeof(WebCulturesSetupAction));
            InspectType(typeof(WebLocaleSetupAction));
            InspectType(typeof(WebRegionalSettingsSetupAction));
            InspectType(typeof(MasterpageSetupAction));
            InspectType(typeof(AlternateCssUrlSetupAction));
            InspectType(typeof(WebLogoSetupAction));
            InspectType(typeof(WelcomePageSetupAction));
            InspectType(typeof(WelcomeHomePageSetupAction));
            InspectType(typeof(WebPartsSetupAction));
            InspectType(typeof(GenericWebPartSetupAction));
            InspectType(typeof(ExistingWebPartSetupAction));
            InspectType(typeof(RelatedWebPartSetupAction));
            InspectType(typeof(RemoveWebPartSetupAction));
            InspectType(typeof(WebPartDisplaySetupAction));
            InspectType(typeof(WebPartPositionSetupAction));
            InspectType(typeof(WebPartLayoutSetupAction));
            InspectType(typeof(WebPartXsltSettingsSetupAction));
            InspectType(typeof(WebPartViewSetupAction));
            InspectType(typeof(WebPartJsLinkSettingsSetupAction));
            InspectType(typeof(WebPartContentSetupAction));
            InspectType(typeof(WebPartPropertiesSetupAction));
            // web parts
            InspectType(typeof(ShowWebPartSetupAction));
            InspectType(typeof(HideWebPartSetupAction));
            InspectType(typeof(MoveWebPartSetupAction));
            InspectType(typeof(WebPartCloseSetupAction));
            InspectType(typeof(CustomUserActionsSetupAction));
            InspectType(typeof(GeneralCustomUserActionSetupAction));
            InspectType(typeof(RibbonCustomUserActionSetupAction));
            InspectType(typeof(ScriptLinkCustomUserActionSetupAction));
            InspectType(typeof(TargetAudiencesSetupAction));
            InspectType(typeof(PublishingPagesListSetupAction));
            InspectType(typeof(PublishingImagesListSetupAction));
            InspectType(typeof(PublishingDocumentsListSetupAction));
            InspectType(typeof(PublishingSiteImagesListSetupAction));
            InspectType(typeof(PublishingSiteDocumentsListSetupAction));
            InspectType(typeof(PublishingPageInfoSetupAction));
            InspectType(typeof(DeviceChannelListSetupAction));
            InspectType(typeof(DeviceChannelSetupAction));
            InspectType(typeof(ReusableContentListSetupAction));
            InspectType(typeof(ReusableContentSetupAction));
            InspectType(typeof(RemoveFieldSetupAction));
            // Condition types start here. Their keys begin with Condition. when their attribute is
            // a SetupConditionAttribute, so the same short name can also exist as an action or a
            // value without a clash.
            InspectType(typeof(NotCondition));
            InspectType(typeof(OneOfCondition));
            InspectType(typeof(ConditionSequence));
            InspectType(typeof(NotAndCondition));
            InspectType(typeof(NotOrCondition));
            InspectType(typeof(TrueCondition));
            InspectType(typeof(FalseCondition));
            InspectType(typeof(ContextItemCondition));
            InspectType(typeof(ContextTypeCondition));
            InspectType(typeof(IsElevationAllowedCondition));
            InspectType(typeof(DynamicValueCondition));
            InspectType(typeof(ParameterCondition));
            InspectType(typeof(RandomCondition));
            InspectType(typeof(IsSharepointVersionCondition));
            InspectType(typeof(DefinitionVersionCondition));
            InspectType(typeof(IsSiteReadonlyCondition));
            InspectType(typeof(IsEnabledWebFeatureCondition));
            InspectType(typeof(IsEnabledSiteFeatureCondition));
            InspectType(typeof(IsEnabledWebApplicationFeatureCondition));
            InspectType(typeof(IsEnabledFarmFeatureCondition));
            InspectType(typeof(IsEnabledFeatureCondition));
            InspectType(typeof(HasSiteFeatureCondition));
            InspectType(typeof(IsWebFeatureCondition));
            InspectType(typeof(IsInstalledFeatureCondition));
            InspectType(typeof(IsFeatureScopeCondition));
            InspectType(typeof(IsFeatureDefinitionScopeCondition));
            InspectType(typeof(WebPropertyCondition));
            InspectType(typeof(WebPropertyExistsCondition));
            InspectType(typeof(IsUrlCondition));
            InspectType(typeof(IsWebUrlCondition));
            InspectType(typeof(IsSiteUrlCondition));
            InspectType(typeof(IsUrlInFileCondition));
            InspectType(typeof(IsRootWebCondition));
            InspectType(typeof(IsSubWebCondition));
            InspectType(typeof(IsStandardWebCondition));
            InspectType(typeof(IsAppWebCondition));
            InspectType(typeof(IsMasterUrlCondition));
            InspectType(typeof(IsCustomMasterUrlCondition));
            InspectType(typeof(HasWebTemplateCondition));
            InspectType(typeof(HasListCondition));
            InspectType(typeof(ListSizeCondition));
            InspectType(typeof(ListEmptyCondition));
            InspectType(typeof(IsListTemplateCondition));
            InspectType(typeof(IsListTypeCondition));
            InspectType(typeof(IsDocumentLibraryCondition));
            InspectType(typeof(IsInfopathLibraryCondition));
            InspectType(typeof(IsInfopathTemplateLibraryCondition));
            InspectType(typeof(IsListVisibleCondition));
            InspectType(typeof(IsFieldCondition));
            InspectType(typeof(IsFieldTypeCondition));
            InspectType(typeof(FieldStatusCondition));
            InspectType(typeof(IsFileNameCondition));
            InspectType(typeof(IsFileFolderCondition));
            InspectType(typeof(IsFormsFileCondition));
            InspectType(typeof(IsContentTypeCondition));
            InspectType(typeof(HasContentTypeCondition));
            InspectType(typeof(FileExistsCondition));
            InspectType(typeof(FileInLibraryCondition));
            InspectType(typeof(RequiresCheckoutCondition));
            InspectType(typeof(HasPageStatusCondition));
            InspectType(typeof(HasPageSetupPathCondition));
            InspectType(typeof(IsNewItemCondition));
            InspectType(typeof(IsApprovedItemCondition));
            InspectType(typeof(IsDraftItemCondition));
            InspectType(typeof(IsRejectedItemCondition));
            InspectType(typeof(HasWebpartsCondition));
            InspectType(typeof(HasWebpartsOfTypeCondition));
            InspectType(typeof(IsWebPartTypeCondition));
            InspectType(typeof(IsWebPartVisibleCondition));
            InspectType(typeof(IsWebPartClosedCondition));
            InspectType(typeof(IsWebPartZoneCondition));
            InspectType(typeof(HasViewCondition));
            InspectType(typeof(IsViewVisibleCondition));
            InspectType(typeof(IsViewHiddenCondition));
            InspectType(typeof(IsViewGroupedCondition));
            InspectType(typeof(IsViewScopeCondition));
            InspectType(typeof(IsViewContentTypeCondition));
            InspectType(typeof(IsViewFilteredCondition));
            InspectType(typeof(IsViewSortedCondition));
            InspectType(typeof(IsViewHtmlCondition));
            InspectType(typeof(IsViewTitleCondition));
            InspectType(typeof(IsViewStyleCondition));
            InspectType(typeof(IsViewUrlCondition));
            InspectType(typeof(IsViewTypeCondition));
            InspectType(typeof(IsWebPartViewCondition));
            InspectType(typeof(IsViewSpecialCondition));
            InspectType(typeof(IsViewBaseIdCondition));
            InspectType(typeof(ViewRequiresClientCondition));
            InspectType(typeof(HasPermissionCondition));
            InspectType(typeof(HasPermissionLevelCondition));
            InspectType(typeof(IsGroupMemberCondition));
            InspectType(typeof(IsUserAccountGroupCondition));
            InspectType(typeof(IsUserDomainGroupCondition));
            InspectType(typeof(HasUserGroupsCondition));
            InspectType(typeof(IsUserApplicationPrincipalCondition));
            InspectType(typeof(IsUserGuestCondition));
            InspectType(typeof(IsUserVisibleCondition));
            InspectType(typeof(IsDeclarativeWorkflowCondition));
            InspectType(typeof(IsActiveWorkflowCondition));
            InspectType(typeof(HasRunniningInstancesWorkflowCondition));
            InspectType(typeof(FarmPropertyCondition));
            InspectType(typeof(FarmPropertyExistsCondition));
            InspectType(typeof(WebApplicationPropertyCondition));
            InspectType(typeof(WebApplicationPropertyExistsCondition));
            InspectType(typeof(IsUIVersionCondition));
            InspectType(typeof(IsUIVersionConfiguredSiteCondition));
            InspectType(typeof(IsUIVersionConfiguredCondition));
            InspectType(typeof(HasSiteFeatureVersionCondition));
            InspectType(typeof(HasWebFeatureVersionCondition));
            InspectType(typeof(HasSupportedCultureCondition));
            InspectType(typeof(IsCompatibilityLevelCondition));
            InspectType(typeof(IsPublishingSiteCondition));
            InspectType(typeof(IsPublishingWebCondition));
            // conditions of lists, files, web parts and views
            InspectType(typeof(ListItemCountCondition));
            InspectType(typeof(IsExternalListCondition));
            InspectType(typeof(HasViewFieldCondition));
            // conditions of the definition, the site and the web
            InspectType(typeof(DefaultCondition));
            // Value types start here. Registering a type whose keys already exist, from this list
            // or an earlier call, leaves the registry unchanged.
            InspectType(typeof(ValueSequence));
            InspectType(typeof(PowershellScriptValue));
            InspectType(typeof(ServerRelativeUrlValue));
            InspectType(typeof(ReplaceUrlValue));
            InspectType(typeof(SiteUrlValue));
            InspectType(typeof(WebUrlValue));
            InspectType(typeof(ListUrlValue));
            InspectType(typeof(CombineUrlValue));
            InspectType(typeof(WebApplicationUrlValue));
            InspectType(typeof(AuthorityUrlValue));
            InspectType(typeof(StringValue));
            InspectType(typeof(IntegerValue));
            InspectType(typeof(DateValue));
            InspectType(typeof(NowDateValue));
            InspectType(typeof(TodayDateValue));
            InspectType(typeof(CultureValue));
            InspectType(typeof(CurrentCultureValue));
            InspectType(typeof(BooleanValue));
            InspectType(typeof(TrueValue));
            InspectType(typeof(FalseValue));
            InspectType(typeof(ConditionValue));
            InspectType(typeof(EvalValue));
            InspectType(typeof(OriginalValue));
            InspectType(typeof(ContextValue));
            InspectType(typeof(CacheValue));
            InspectType(typeof(ParameterValue));
            InspectType(typeof(ContextDataColumnValue));
            InspectType(typeof(ObjectPropertyValue));
            InspectType(typeof(RootWebValue));
            InspectType(typeof(ParentWebValue));
            InspectType(typeof(WebNameValue));
            InspectType(typeof(WebTitleValue));
            InspectType(typeof(WebDescriptionValue));
            InspectType(typeof(WebLanguageValue));
            InspectType(typeof(WebIdValue));
            InspectType(typeof(ListIdValue));
            InspectType(typeof(WebPropertyValue));
            InspectType(typeof(RootWebPropertyValue));
            InspectType(typeof(WebApplicationPropertyValue));
            InspectType(typeof(FarmPropertyValue));
            InspectType(typeof(FieldChoicesValue));
            InspectType(typeof(ListItemsValue));
            InspectType(typeof(ReplaceValue));
            InspectType(typeof(MatchValue));
            InspectType(typeof(ScriptResourceValue));
            InspectType(typeof(SharePointResourceValue));
            InspectType(typeof(StringListValue));
            InspectType(typeof(StringConcatValue));
            InspectType(typeof(FormatValue));
            InspectType(typeof(SelectInArrayValue));
            InspectType(typeof(StringSplitValue));
            InspectType(typeof(StringLowerCaseValue));
            InspectType(typeof(StringUpperCaseValue));
            InspectType(typeof(StringTitleCaseValue));
            // values of strings, formats and URLs
            InspectType(typeof(DoubleValue));
            InspectType(typeof(StringIndexValue));
            InspectType(typeof(PlaceHolderValue));
            InspectType(typeof(HtmlEncodeValue));
            InspectType(typeof(HtmlAsTextValue));
            InspectType(typeof(UrlEncodeValue));
            InspectType(typeof(WebpartContentFragmentValue));
            InspectType(typeof(FieldChoicesValue));
            InspectType(typeof(RandomValue));
            InspectType(typeof(RandomDoubleValue));
            InspectType(typeof(RandomStringValue));
            InspectType(typeof(NewGuidValue));
            InspectType(typeof(ExternalTextValue));
            InspectType(typeof(ExternalContentValue));
            InspectType(typeof(MapCsvFileValue));
            InspectType(typeof(MapFileValue));
            InspectType(typeof(CurrentUserValue));
            InspectType(typeof(SiteOwnerUserValue));
            InspectType(typeof(SiteCoOwnerUserValue));
            InspectType(typeof(EveryoneUserValue));
            InspectType(typeof(AssociatedOwnerGroupValue));
            InspectType(typeof(AssociatedMemberGroupValue));
            InspectType(typeof(AssociatedVisitorGroupValue));
            // Parameter types come last. After creation, CreateRule checks these against
            // ISetupParameter, just as it checks actions against ISetupAction.
            InspectType(typeof(EmptySetupParameter));
            InspectType(typeof(StringSetupParameter));
            InspectType(typeof(StringListSetupParameter));
            InspectType(typeof(TextSetupParameter));
            InspectType(typeof(IntegerSetupParameter));
            InspectType(typeof(DateSetupParameter));
            InspectType(typeof(BooleanSetupParameter));
            InspectType(typeof(GuidSetupParameter));
            InspectType(typeof(ChoiceSetupParameter));
            InspectType(typeof(UserSetupParameter));
            InspectType(typeof(UrlSetupParameter));
            InspectType(typeof(ListOfListsSetupParameter));
            InspectType(typeof(DoubleSetupParameter));
        }

        /// <summary>
        /// Scans the caller's assemblies for extension rule types; a null sequence does nothing.
        /// Each full name is lowercased and compared with fixed prefixes, so framework, SharePoint
        /// and Office assemblies are not reflected over; every other assembly goes to
        /// FindRuleTypes. The try block surrounds the whole loop, so an exception escaping
        /// FindRuleTypes for one assembly is logged and also ends the scan of all assemblies after
        /// it in the sequence.
        /// </summary>
        internal void Init(IEnumerable<Assembly> assemblies)
        {
            if (assemblies!=null)
            {
                try
                {
                    string fn;
                    foreach (Assembly assembly in assemblies)
                    {
                        // Lowercased so that the lowercase StartsWith literals below match however
                        // the full name is cased.
                        fn = assembly.FullName.ToLower();
                        if (!fn.StartsWith("system.") && !fn.StartsWith("xheo.licensing") && 
                            !fn.StartsWith("microsoft.sharepoint") && !fn.StartsWith("microsoft.office"))
                        {
                            FindRuleTypes(assembly);
                        }
                    }
                }
                catch (Exception ex)
                {
                    s_log.Error(string.Format("Assemblies could not be inspected."), ex);
                }
            }
        }

        /// <summary>
        /// Builds a lookup key from the enum member name and the rule name. For example,
        /// RuleType.Condition with the name 'ext:IsRootWeb' gives 'Condition.ext:IsRootWeb'.
        /// InspectType and CreateRule both build keys through this method, so registration and
        /// lookup use the same format.
        /// </summary>
        private string GetRuleKey(RuleType type, string name)
        {
            return string.Format("{0}.{1}", type, name);
        }

        /// <summary>
        /// Registers one assembly's attributed types under that assembly's prefix. The assembly is
        /// recorded in m_ruleExtensions before its types are read, so a second call for the same
        /// assembly returns early, even if the first scan failed. A failure to load some types does
        /// not stop the scan: the types that did load are still inspected through the
        /// ReflectionTypeLoadException.
        /// </summary>
        private void FindRuleTypes(Assembly assembly)
        {
            // Set before the duplicate check, so an assembly that is skipped still marks the
            // finder as no longer default.
            isDefault = false;
            // Searches the values, which are full names, so this check walks every registered
            // extension.
            if (m_ruleExtensions.Values.Contains(assembly.FullName))
            {
                s_log.Debug(string.Format("Assembly {0} already loaded", assembly.FullName));
                return;
            }

            // Stays empty when the assembly has no RulePrefixAttribute. In that case its rule
            // names share one name space with the built-in types and lose any clash with types
            // registered earlier.
            string prefix = string.Empty;
            RulePrefixAttribute[] prefixes = (RulePrefixAttribute[])assembly.GetCustomAttributes(typeof (RulePrefixAttribute), true);
            if (prefixes!=null && prefixes.Length>0) 
            {
                // Only the first attribute is used. With a prefix of ext, the stored prefix
                // becomes 'ext:' and an action named 'Log' becomes the key 'Action.ext:Log'.
                prefix = prefixes[0].Prefix + PrefixSeparator;
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format("Add Prefix '{1}' to Rules for Assembly '{0}'.", assembly.FullName, prefix));
                }
            }

            // The extension key is the prefix when there is one and the simple assembly name
            // otherwise. Dictionary.Add throws when the key already exists, compared without case,
            // so a second assembly with the same prefix or simple name throws here. That happens
            // before its types are read, and the exception reaches the catch in Init(assemblies).
            if (string.IsNullOrEmpty(prefix))
            {
                m_ruleExtensions.Add(assembly.GetName().Name, assembly.FullName);
            }
            else
            {
                m_ruleExtensions.Add(prefix, assembly.FullName);
            }

            try 
            {
                // GetTypes can fail for the whole assembly with ReflectionTypeLoadException when
                // some of its types cannot be loaded. The handler below recovers the types that
                // did load.
                foreach (Type t in assembly.GetTypes())
                {
                    InspectType(t, prefix);
                }
            }
            catch (ReflectionTypeLoadException rex)
            {
                if (s_log.IsInfoEnabled) {
                    s_log.Info(string.Format("Assembly '{0}' could not be inspected completely.", assembly.FullName), rex);
                }
                if (s_log.IsDebugEnabled)
                {
                    // LoaderExceptions holds the individual load errors. They are written only at
                    // debug level, one log line per error.
                    foreach (Exception exp in rex.LoaderExceptions)
                    {
                        s_log.Debug(string.Format("LoaderExpection: {0}", exp.Message));
                    }
                }
                // The Types array holds null wherever a type failed to load, so each entry is
                // checked before it is inspected.
                if (rex.Types != null)
                {
                    foreach (Type t in rex.Types)
                    {
                        if (t != null)
                        {
                            InspectType(t, prefix);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any other failure is only logged. The assembly stays recorded in
                // m_ruleExtensions, so a later scan skips it even though its types may be missing.
                if (s_log.IsWarnEnabled) {
                    s_log.Warn(string.Format("Assembly '{0}' could not be inspected.", assembly.FullName), ex);
                }
            }
        }

        /// <summary>
        /// Registers a built-in type with an empty prefix, so its keys hold the bare attribute
        /// names.
        /// </summary>
        private void InspectType(Type t)
        {
            InspectType(t, string.Empty);
        }

        /// <summary>
        /// Reads every BaseSetupAttribute on the type, including subclasses and attributes
        /// inherited from base classes, and adds one key per attribute. One type can therefore be
        /// reached under several names or kinds. Every exception is logged as a warning and
        /// swallowed, so one faulty type stops neither InitExplizit nor an assembly scan.
        /// </summary>
        private void InspectType(Type t, string prefix)
        {
            try
            {
                BaseSetupAttribute[] setupAttributes = (BaseSetupAttribute[]) Attribute.GetCustomAttributes(t, typeof (BaseSetupAttribute));
                if (setupAttributes.Length > 0)
                {

                    RuleType ruletype; 
                    string key;
                    foreach (BaseSetupAttribute attribute in setupAttributes)
                    {
                        // Defaults to Action for a BaseSetupAttribute subclass that is none of the
                        // four tested classes. The tests run in this order, so the first class
                        // that matches decides the kind.
                        ruletype = RuleType.Action;
                        if (attribute is SetupActionAttribute) {
                            ruletype = RuleType.Action;
                        } else if (attribute is SetupConditionAttribute) {
                            ruletype = RuleType.Condition;
                        } else if (attribute is SetupParameterAttribute) {
                            ruletype = RuleType.Parameter;
                        } else if (attribute is SetupValueAttribute) {
                            ruletype = RuleType.Value;
                        }
                        // The prefix goes in front of the attribute name, not in front of the
                        // kind. For example, prefix 'ext:' and a condition attribute named
                        // 'IsRootWeb' give 'Condition.ext:IsRootWeb'.
                        key = GetRuleKey(ruletype, prefix + attribute.Name);
                        // The first registration wins; a later type with the same key is passed
                        // over without any log entry.
                        if (!m_ruleTypes.ContainsKey(key))
                        {
                            m_ruleTypes.Add(key, t);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                s_log.Warn(String.Format("Type '{0}' could not be inspected ({2}).", t.AssemblyQualifiedName, t.Name, ex.Message, ex));
            }

        }

        /// <summary>
        /// Creates a rule for a kind and a name exactly as registered, including any prefix. It
        /// returns null when no type is registered under the key or when Activator.CreateInstance
        /// throws. Failures are logged, not rethrown, so callers must be ready for null. The
        /// attribute demands reflection permission from callers under code access security.
        /// </summary>
        [ReflectionPermission(SecurityAction.Demand)]
        public object CreateRule(RuleType ruleType, string name, IDictionary<string, object> propValues)
        {
            object rule = null;
            
            Type t;
            // The name is combined with ruleType, so asking for 'Log' as a Condition does not find
            // an Action registered as 'Log'.
            if (m_ruleTypes.TryGetValue(GetRuleKey(ruleType, name), out t))
            {
                try
                {
                    // Needs a public parameterless constructor. A type without one ends up in the
                    // MissingMethodException handler, and an exception thrown inside the
                    // constructor arrives wrapped in a TargetInvocationException.
                    rule = Activator.CreateInstance(t);
                    // With no property values, the instance keeps whatever its constructor set.
                    if (propValues!=null) {
                        RuleAttributeHelper.SetProperties(rule, propValues);
                    }

                    // This check runs only when warnings are logged, and it never rejects
                    // anything: an object of the wrong shape is still returned. Conditions and
                    // values are not checked at all.
                    if (s_log.IsWarnEnabled)
                    {
                        switch (ruleType)
                        {
                            case RuleType.Action:
                                if (!(rule is ISetupAction))
                                {
                                    s_log.Warn(String.Format("Type validation: object {0} is not an actio ", rule.GetType().AssemblyQualifiedName));
                                }
                                break;
                            case RuleType.Parameter:
                                if (!(rule is ISetupParameter))
                                {
                                    s_log.Warn(String.Format("Type validation: object {0} is not a parameter", rule.GetType().AssemblyQualifiedName));
                                }
                                break;
                        }
                    }

                }
                catch (System.ComponentModel.LicenseException ex)
                {
                    // A LicenseException that was not wrapped by the constructor call is logged as
                    // a warning, and rule keeps whatever was assigned before the throw.
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Failed to license type '{1}' for rule '{0}'", name, t.FullName), ex);
                    }
                }
                catch (System.Reflection.TargetInvocationException tiex)
                {
                    string msg = null;
                    // A LicenseException raised inside the constructor arrives as the inner
                    // exception, so it gets its own wording separate from other constructor
                    // failures.
                    if (tiex.InnerException is System.ComponentModel.LicenseException)
                    {
                        msg = string.Format("Could not license type '{2}' for '{0}' ({1})", ruleType, name, t.FullName, tiex.InnerException.Message);
                    }
                    else
                    {
                        msg = string.Format("Could not create type '{2}' for '{0}' ({1})", ruleType, name, t.FullName, tiex.InnerException.Message);
                    }
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(msg, tiex);    
                    }
                }
                catch (TypeInitializationException ex)
                {
                    // Means the type's static initialization failed. The runtime does not retry a
                    // failed type initializer, so later requests for the same key fail in the same
                    // way.
                    if (s_log.IsErrorEnabled)
                    {
                        s_log.Error(string.Format("Failed to create rule '{0}' ({1}).", name, t.FullName), ex);
                    }
                }
                catch (MissingMethodException ex)
                {
                    if (s_log.IsErrorEnabled)
                    {
                        // Usually the registered type has no public parameterless constructor,
                        // which Activator.CreateInstance requires.
                        s_log.Error(string.Format("Rule type '{0}' ({1}) is not correct implemented.", name, t.FullName), ex);
                    }
                }
                catch (Exception ex)
                {
                    // Catches any remaining failure, logs it as an error together with its
                    // message, and leaves rule with whatever it held at that point.
                    if (s_log.IsErrorEnabled)
                    {
                        s_log.Error(string.Format("Unexcepted error create rule '{0}' ({1}). {2}", name, t.FullName, ex.Message), ex);
                    }
                }
            }
            else
            {
                // An unknown kind and name pair is logged as an error, and rule stays null.
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(string.Format("Rule '{1}' of type {0} not found.", ruleType, name));
                }
            }
            // Null when the key was not found or when Activator.CreateInstance itself threw.
            return rule;
        }
    }    
}
