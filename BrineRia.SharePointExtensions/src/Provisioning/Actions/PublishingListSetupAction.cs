/*
 * Runs child setup actions against the publishing libraries of a web. PredefinedListSetupAction
 * gets its list from the subclass, skips sub webs when the subclass is root-web-only, and reports
 * Ignored when the list does not exist. The pages, images and documents actions work on any web,
 * while the site collection images and documents actions only run on the root web.
 * PublishingPageInfoSetupAction sets title and description on the item held by the context.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class PredefinedListSetupAction : CompositeSetupAction
    {
        protected abstract SPList GetList(SetupContext ctx);

        protected PredefinedListSetupAction(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Returning false here skips the whole action, child actions included, on any web that is
        /// not the root web.
        /// </summary>
        protected override bool IsRequired(SetupContext ctx)
        {
            if (!ctx.Web.IsRootWeb && IsRootWebOnly(ctx))
                return false;
            return base.IsRequired(ctx);
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = GetList(ctx);
            // A web without the library is not an error; the action is Ignored and no child runs.
            if (list == null)
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            return ExecuteSubactionsForObject(ctx, list);
        }

        protected virtual bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }
    }

    [SetupAction("PublishingPagesLibrary")]
    public sealed class PublishingPagesListSetupAction : PredefinedListSetupAction
    {
        public PublishingPagesListSetupAction()
            : base("PublishingPagesLibrary")
        {
        }

        /// <summary>
        /// Each web has its own pages library, so this action also runs on sub webs.
        /// </summary>
        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return false;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return PublishingUtility.GetPagesList(ctx.Web); 
        }
    }

    [SetupAction("PublishingImagesLibrary")]
    public sealed class PublishingImagesListSetupAction : PredefinedListSetupAction
    {
        public PublishingImagesListSetupAction()
            : base("PublishingImagesLibrary")
        {
        }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return false;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return PublishingUtility.GetImagesList(ctx.Web);
        }
    }

    [SetupAction("PublishingDocumentsLibrary")]
    public sealed class PublishingDocumentsListSetupAction : PredefinedListSetupAction
    {
        public PublishingDocumentsListSetupAction()
            : base("PublishingDocumentsLibrary")
        {
        }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return false;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return PublishingUtility.GetDocumentsList(ctx.Web);
        }
    }

    [SetupAction("PublishingSiteImagesLibrary")]
    public sealed class PublishingSiteImagesListSetupAction : PredefinedListSetupAction
    {
        public PublishingSiteImagesListSetupAction()
            : base("PublishingSiteImagesLibrary")
        {
        }

        /// <summary>
        /// The site collection libraries live on the root web, so sub webs are skipped.
        /// </summary>
        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return PublishingUtility.GetSiteCollectionImagesList(ctx.Web);
        }
    }

    [SetupAction("PublishingSiteDocumentsLibrary")]
    public sealed class PublishingSiteDocumentsListSetupAction : PredefinedListSetupAction
    {
        public PublishingSiteDocumentsListSetupAction()
            : base("PublishingSiteDocumentsLibrary")
        {
        }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return PublishingUtility.GetSiteCollectionDocumentsList(ctx.Web);
        }
    }

    [SetupAction("PublishingPage-Info")]
    public sealed class PublishingPageInfoSetupAction : SetupAction
    {
        public PublishingPageInfoSetupAction()
            : base("PublishingPage-Info")
        {
        }

        public SetupProperty Title { get; set; }
        public SetupProperty Description { get; set; }

        /// <summary>
        /// Works on the list item held by the context; with none it returns null and changes
        /// nothing.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            bool hasChanges = false;
            SPListItem page = ItemUtilityEx.GetItemInContext(ctx);
            if (page == null)
                return null;
            // Both fields are checked even if the first changed, because |= does not short-circuit
            // and always calls UpdateField.
            hasChanges |= ItemUtilityEx.UpdateField(ctx, page, PublishingUtility.FieldIds.Title, Title);
            hasChanges |= ItemUtilityEx.UpdateField(ctx, page, PublishingUtility.FieldIds.Description, Description);
            // Saved only when a field changed, and through SystemUpdate(false) so no new version
            // is created.
            if (hasChanges)
                page.SystemUpdate(false);
            return SetupActionResult.Create(hasChanges);
        }
    }
}
