/*
 * Composite action that runs its child actions at web application feature scope by wrapping the
 * incoming context in a child SetupContext.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.Common.Data;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("WebApplicationFeatures")]
    public sealed class WebApplicationFeaturesSetupAction : CompositeSetupAction
    {
        public WebApplicationFeaturesSetupAction() : base("WebApplicationFeatures")
        {
        }

        /// <summary>
        /// The child context is built from ctx with SPFeatureScope.WebApplication, and every
        /// non-null child then runs against it in order.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(Engine.SetupContext ctx)
        {
            SetupContext subCtx = new SetupContext(ctx, null, SPFeatureScope.WebApplication);

            return ExecuteSubactions(subCtx);
        }

    }
}
