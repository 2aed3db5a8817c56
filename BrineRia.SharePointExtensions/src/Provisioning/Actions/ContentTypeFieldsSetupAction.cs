/*
 * Runs its sub-actions once with the caller's context. It adds no loop and no context values of
 * its own.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Ensure multiple site columns in a SharePoint content type.
    /// </summary>

    [SetupAction("ContentType-Fields")]
    public sealed class ContentTypeFieldsSetupAction : CompositeSetupAction {

        public ContentTypeFieldsSetupAction()
            : base("ContentType-Fields") {
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            return this.ExecuteSubactions(ctx);
        }
    }
}
