/*
 * Resolves a SharePoint list for an action and runs the action's child actions against it. Generic
 * lists and document libraries are found by a URL that subclasses supply, while other template
 * types go through the web's built-in catalog lookup. On sub webs the action is skipped unless a
 * subclass turns off the root-web-only default.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class CatalogListSetupAction : CompositeSetupAction
    {
        protected CatalogListSetupAction(string name)
            : base(name)
        {
        }

        protected override bool IsRequired(SetupContext ctx)
        {
            if (!ctx.Web.IsRootWeb && IsRootWebOnly(ctx))
                return false;
            return base.IsRequired(ctx);
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = null;
            SPListTemplateType catalogType = GetCatalogType(ctx);
            // Only these two template types are looked up by URL, so a subclass returning either
            // must override GetListUrl; any other value is passed to GetCatalog.
            if (catalogType == SPListTemplateType.DocumentLibrary || catalogType == SPListTemplateType.GenericList)
            {
                string url = GetListUrl(ctx);
                list = SharePointUtility.TryGetListByUrl(ctx.Web, url, true);
            } else {
                list = ctx.Web.GetCatalog(catalogType);
            }

            // A list that cannot be found is reported as Ignored rather than as an error, and no
            // child action runs.
            if (list == null)
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            return ExecuteSubactionsForObject(ctx, list);
        }

        protected virtual bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected abstract SPListTemplateType GetCatalogType(SetupContext ctx);

        protected virtual string GetListUrl(SetupContext ctx)
        {
            return null;
        }
    }
}
