/*
 * Groups the setup actions for a web's content types. The abstract base runs its subactions with
 * the unchanged context, and the "WebContentTypes" action registers that behaviour under its setup
 * name.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    public abstract class WebContentTypesSetupAction : CompositeSetupAction {
        protected WebContentTypesSetupAction(string name) : base(name) { }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            return ExecuteSubactions(ctx);
        }
    }

    [SetupAction("WebContentTypes")]
    public sealed class GenericWebContentTypesSetupAction : WebContentTypesSetupAction {
        public GenericWebContentTypesSetupAction() : base("WebContentTypes") { }
    }
}
