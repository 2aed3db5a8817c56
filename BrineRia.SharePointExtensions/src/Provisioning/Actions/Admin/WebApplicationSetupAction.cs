/*
 * Composite action that runs its child actions against the context's web application and calls
 * Update on it once, only when the combined child result reports changes.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("WebApplication")]
    public class WebApplicationSetupAction : CompositeSetupAction
    {
        public WebApplicationSetupAction()
            : base("WebApplication")
        {
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            var webApp = ctx.WebApplication;
            var res = ExecuteSubactions(ctx);
            if (SetupActionResult.HasChanges(res))
            {
                webApp.Update();
            }
            return res;
        }
    }
}
