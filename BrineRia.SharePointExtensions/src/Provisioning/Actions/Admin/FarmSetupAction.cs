/*
 * Composite action that runs its child actions against the local farm and persists the farm with a
 * single Update call, only when the combined child result reports changes.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("Farm")]
    public class FarmSetupAction : CompositeSetupAction
    {
        public FarmSetupAction()
            : base("Farm")
        {
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {

            var farm = SPFarm.Local;
            var res = ExecuteSubactions(ctx);
            if (SetupActionResult.HasChanges(res))
            {
                farm.Update();
            }
            return res;
        }
    }
}
