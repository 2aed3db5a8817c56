/*
 * Turns anonymous access of the current web on or off according to the Allow condition, acting
 * only on a web whose permissions are not inherited. It compares the evaluated condition with the
 * web's current flag, so a repeated run reports NoChange instead of writing the state again.
 */
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Aktiviert oder deaktiviert den anonymen Zugriff.
    /// </summary>
    [Provisioning.Engine.SetupAction("AnonymousAccess")]
    public sealed class AnonymousAccessSetupAction : SetupAction
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        public AnonymousAccessSetupAction()
            : base("AnonymousAccess")
        {
        }

        /// <summary>
        /// Condition to allow anonymous access
        /// </summary>
        [Browsable(true)]
        public ICondition Allow { get; set; }

        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="ctx">Setup Context</param>
        /// <returns>Result</returns>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            // A web that inherits its role assignments is left alone and reported as Ignored,
            // whatever the condition says.
            if (!web.HasUniqueRoleAssignments)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored, "Web has not unique permissions");
            }
            bool enabled = ConditionUtility.Check(this.Allow, ctx);
            // The current state is read from AllowAnonymousAccess here, while the write below goes
            // through AnonymousState.
            if (web.AllowAnonymousAccess == enabled)
            {
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }
            // Enabling sets the state to On and disabling sets it to Disabled; no other anonymous
            // state is written by this action.
            web.AnonymousState = enabled
                ? SPWeb.WebAnonymousState.On
                : SPWeb.WebAnonymousState.Disabled;
            return SetupActionResult.Create(SetupResultLevel.Success);
        }
    }
}
