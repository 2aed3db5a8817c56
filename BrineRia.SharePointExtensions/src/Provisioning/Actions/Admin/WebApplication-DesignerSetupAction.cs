/*
 * Applies three SharePoint Designer related switches on the context's web application, each driven
 * by an optional condition. A null condition leaves its switch untouched. Otherwise the condition
 * is checked against the context, and the flag is written only when it differs. No Update call
 * happens here; the WebApplication composite in this code updates the web application when its
 * children report changes.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("WebApplication-Designer")]
    public sealed class DesignerWebApplicationSetupAction : SetupAction
    {
        public DesignerWebApplicationSetupAction()
            : base("WebApplication-Designer")
        {
        }


        /// <summary>
        /// Null means keep the current value; a condition that evaluates to false actively turns
        /// Designer off.
        /// </summary>
        [Browsable(true)]
        public ICondition AllowDesigner { get; set; }

        [Browsable(true)]
        public ICondition AllowMasterPageEditing { get; set; }

        [Browsable(true)]
        public ICondition AllowCreateDeclarativeWorkflow { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var webApp = ctx.WebApplication;
            bool changed = false;

            if (AllowDesigner != null)
            {
                // Example: a current AllowDesigner of true with a false condition is set to false
                // and marks the run as changed, while true against true leaves changed untouched.
                var allowed = ctx.Check(AllowDesigner);
                if (webApp.AllowDesigner != allowed)
                {
                    webApp.AllowDesigner = allowed;
                    if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Set SharePoint Desinger to {webApp.AllowDesigner}");
                    changed = true;
                }
            }
            if (AllowMasterPageEditing != null)
            {
                var allowed = ctx.Check(AllowMasterPageEditing);
                if (webApp.AllowMasterPageEditing != allowed)
                {
                    webApp.AllowMasterPageEditing = allowed;
                    if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Set AllowMasterPageEditing to {webApp.AllowMasterPageEditing}");
                    changed = true;
                }
            }
            if (AllowCreateDeclarativeWorkflow != null)
            {
                var allowed = ctx.Check(AllowCreateDeclarativeWorkflow);
                if (webApp.AllowCreateDeclarativeWorkflow != allowed)
                {
                    webApp.AllowCreateDeclarativeWorkflow = allowed;
                    if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Set AllowCreateDeclarativeWorkflow to {webApp.AllowCreateDeclarativeWorkflow}");
                    changed = true;
                }
            }


            return SetupActionResult.Create(changed);
        }
    }
}
