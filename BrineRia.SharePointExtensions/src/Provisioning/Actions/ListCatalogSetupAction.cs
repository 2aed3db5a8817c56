/*
 * Declares the provisioning actions for SharePoint's built-in catalog and special libraries. Most
 * classes derive from CatalogListSetupAction and only answer two questions: which list template
 * type the catalog has and whether it must live on the root web. The style library also fixes its
 * URL. The site assets and site pages actions instead use CompositeSetupAction: they ensure the
 * library exists on the current web through the SharePoint API and then run their child actions
 * against it.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Navigation;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Generic form that takes the catalog type as a number from the definition rather than fixing
    /// it in code.
    /// </summary>
    [SetupAction("CatalogLibrary")]
    public sealed class GeneralCatalogLibrarySetupAction : CatalogListSetupAction
    {
        public GeneralCatalogLibrarySetupAction() 
            : base("CatalogLibrary")
        {
            // Defaults to root-web-only; a definition must set RootWebOnly to false explicitly to
            // target a subweb.
            RootWebOnly = true;
        }

        /// <summary>
        /// Cast straight to SPListTemplateType with no range check, so any integer is passed on; 0
        /// when the property is not set.
        /// </summary>
        public int CatalogType { get; set; }

        public bool RootWebOnly { get; set; }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return (SPListTemplateType)CatalogType;
        }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return RootWebOnly;
        }
    }

    [SetupAction("StyleLibrary")]
    public sealed class StyleLibrarySetupAction : CatalogListSetupAction
    {
        /// <summary>
        /// Fixed site-relative URL that GetListUrl returns for this library.
        /// </summary>
        const string StandardUrl = "Style Library";

        public StyleLibrarySetupAction()
            : base("StyleLibrary")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            // The style library is looked up as a plain document library; GetListUrl is what tells
            // it apart from other document libraries.
            return SPListTemplateType.DocumentLibrary;
        }

        protected override string GetListUrl(SetupContext ctx)
        {
            return StandardUrl;
        }
    }

    /// <summary>
    /// Unlike the other catalogs here, the master page gallery is not restricted to the root web,
    /// so it can be handled on any web.
    /// </summary>
    [SetupAction("MasterPageCatalog")]
    public sealed class MasterPageCatalogSetupAction : CatalogListSetupAction
    {
        public MasterPageCatalogSetupAction()
            : base("MasterPageCatalog")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return false;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return SPListTemplateType.MasterPageCatalog;
        }
    }

    [SetupAction("WebPartCatalog")]
    public sealed class WebPartCatalogSetupAction : CatalogListSetupAction
    {
        public WebPartCatalogSetupAction()
            : base("WebPartCatalog")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return SPListTemplateType.WebPartCatalog;
        }
    }

    [SetupAction("ListTemplateCatalog")]
    public sealed class ListTemplateCatalogSetupAction : CatalogListSetupAction
    {
        public ListTemplateCatalogSetupAction()
            : base("ListTemplateCatalog")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return SPListTemplateType.ListTemplateCatalog;
        }
    }


    /// <summary>
    /// Root-web-only, like the web part, list template and solution catalogs.
    /// </summary>
    [SetupAction("DesignCatalog")]
    public sealed class DesignCatalogSetupAction : CatalogListSetupAction
    {
        public DesignCatalogSetupAction()
            : base("DesignCatalog")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return SPListTemplateType.DesignCatalog;
        }
    }

    [SetupAction("SolutionCatalog")]
    public sealed class SolutionCatalogSetupAction : CatalogListSetupAction
    {
        public SolutionCatalogSetupAction()
            : base("SolutionCatalog")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return SPListTemplateType.SolutionCatalog;
        }
    }

    [SetupAction("SiteAssetsLibrary")]
    public sealed class SiteAssetsLibrarySetupAction : CompositeSetupAction
    {
        public SiteAssetsLibrarySetupAction()
            : base("SiteAssetsLibrary")
        { }

        /// <summary>
        /// EnsureSiteAssetsLibrary returns the web's site assets library and creates it when it is
        /// missing, so the loop never sees a null list.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.Web.Lists.EnsureSiteAssetsLibrary();

            // The ensured library becomes the object for every child action of this element.
            return ExecuteSubactionsForObject(ctx, list);
        }
    }

    [SetupAction("SitePagesLibrary")]
    public sealed class SitePagesLibrarySetupAction : CompositeSetupAction
    {
        public SitePagesLibrarySetupAction()
            : base("SitePagesLibrary")
        { }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // Same pattern as the site assets action, using the site pages library instead.
            SPList list = ctx.Web.Lists.EnsureSitePagesLibrary();

            return ExecuteSubactionsForObject(ctx, list);
        }
    }
}
