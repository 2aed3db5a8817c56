/*
 * Sets a list item's content type during provisioning. The abstract base takes the item from the
 * context, asks its subclass for a target content type id and resolves the matching content type
 * on the item's parent list. The item's ContentTypeId is rewritten only when its current content
 * type does not descend from the target. The "ItemContentType" action gets the target id by
 * evaluating its ContentType property against the current web.
 */
using System.IO;
using System.Xml.Schema;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class ItemContentTypeSetupAction : SetupAction
    {
        protected abstract SPContentTypeId GetContentTypeId(SetupContext ctx);

        public ItemContentTypeSetupAction() { }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            // The context must already hold a list item as its subobject, so this action only
            // makes sense nested under an action that supplies one.
            SPListItem item = ctx.GetSubobject<SPListItem>();
            SPList list = item.ParentList;

            SPContentTypeId ctid = GetContentTypeId(ctx);
            // The list-level copy is resolved because the item must point at a content type
            // attached to its own list, not at the site one.
            SPContentType listContentType = ContentTypeUtility.GetContentTypeFromList(list, ctid);

            bool changed = false;

            SPContentType curCT = item.ContentType;
            // An item with no content type keeps changed false, so it is reported as Exists and
            // left untouched.
            if (curCT != null)
            {
                changed = !curCT.Id.IsChildOf(ctid);
            }

            if (changed)
            {
                item[SPBuiltInFieldId.ContentTypeId] = listContentType.Id;

                // SystemUpdate(false) saves the new content type without creating a new item
                // version.
                item.SystemUpdate(false);
            }

            return SetupActionResult.Create(changed ? SetupResultLevel.Created : SetupResultLevel.Exists);
        }
    }

    [SetupAction("ItemContentType")]
    public sealed class GeneralItemContentTypeSetupAction : ItemContentTypeSetupAction
    {
        public GeneralItemContentTypeSetupAction() { }

        public SetupProperty ContentType { get; set; }

        protected override SPContentTypeId GetContentTypeId(SetupContext ctx)
        {
            // The ContentType property is evaluated first, then resolved to an id in the context
            // of the current web.
            string cti = ctx.Eval(ContentType);
            return ContentTypeUtility.GetContentTypeId(ctx.Web, cti);
        }
    }
}
