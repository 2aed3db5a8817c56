/*
 * Base for actions that run child actions on the list from the setup context, after optionally
 * switching content type management on or off through the boolean Allow property. The list is
 * updated only when that setting actually changes. If the list still does not allow content types,
 * an Error result is returned and no child actions run. GenericListContentTypesSetupAction
 * registers this behaviour as "ListContentTypes".
 */
using System;

using Microsoft.SharePoint.Utilities;

using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class ListContentTypesSetupAction : CompositeSetupAction
    {

        protected ListContentTypesSetupAction(String name)
            : base(name)
        {
        }

        public SetupProperty Allow { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();

            bool changed = false;

            if (Allow != null)
            {
                bool allowedContentTypes = ctx.Eval<bool>(Allow);
                if (list.ContentTypesEnabled != allowedContentTypes)
                {
                    list.ContentTypesEnabled = allowedContentTypes;
                    changed = true;
                }
            }

            if (changed)
            {
                list.Update();
            }

            // AllowContentTypes is checked separately from ContentTypesEnabled, after any change
            // to the latter has been saved.
            if (!list.AllowContentTypes)
            {
                return SetupActionResult.Create(SetupResultLevel.Error, "Content Types not allowed");
            }

            ctx.Log.Debug(String.Format("Execute {2} for list {0} [{1}]", list.Title, list.Version, this.ActionName));
            return ExecuteSubactions(ctx);
        }
    }

    [SetupAction("ListContentTypes")]
    public sealed class GenericListContentTypesSetupAction : ListContentTypesSetupAction
    {

        public GenericListContentTypesSetupAction()
            : base("ListContentTypes")
        {
        }
    }

}
