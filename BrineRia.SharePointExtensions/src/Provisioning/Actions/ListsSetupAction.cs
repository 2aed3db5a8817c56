/*
 * Groups child actions under a "Lists" element and runs them with the unchanged context, returning
 * their combined result.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Lists")]
    public sealed class ListsSetupAction : CompositeSetupAction
    {
        public ListsSetupAction()
            : base("Lists")
        { }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            return ExecuteSubactions(ctx);
        }
    }
}
