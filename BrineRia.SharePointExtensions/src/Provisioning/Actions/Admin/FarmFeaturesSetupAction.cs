/*
 * Composite action that runs its child actions at farm feature scope by wrapping the incoming
 * context in a child SetupContext.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.Common.Data;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("FarmFeatures")]
    public sealed class FarmFeaturesSetupAction : CompositeSetupAction
    {
        public FarmFeaturesSetupAction() : base("FarmFeatures")
        {
        }

        /// <summary>
        /// ExecuteSubactions runs every non-null child in order and combines their results.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(Engine.SetupContext ctx)
        {
            SetupContext subCtx = new SetupContext(ctx, null, SPFeatureScope.Farm);
            return ExecuteSubactions(subCtx);
        }

    }
}
