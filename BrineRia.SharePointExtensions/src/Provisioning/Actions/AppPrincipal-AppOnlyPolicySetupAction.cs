/*
 * Applies settings to an app principal that the context supplies as a subobject. The abstract base
 * returns Ignored when there is no principal, and wraps any failure of the derived ExecuteFor in a
 * SetupException naming the principal. The app-only policy action then aligns the principal's
 * app-only policy on the context web with its Enabled condition.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class BaseAppPrincipalSetupAction : SetupAction
    {
        protected BaseAppPrincipalSetupAction(string name) : base(name)
        {
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var principal = ctx.GetSubobject<SPAppPrincipal>();

            if (principal == null)
            {
                return SetupActionResult.Ignored;
            }

            try
            {
                return this.ExecuteFor(ctx, principal);
            }
            catch (Exception ex)
            {
                // The exception is rethrown with the principal's display name and identifier
                // attached, keeping the original as the inner exception.
                throw new SetupException($"Setup for app principal '{principal.DisplayName}' [{principal.NameIdentifier}] failed.", ex);
            }
        }

        protected abstract SetupActionResult ExecuteFor(SetupContext ctx, SPAppPrincipal appPrincipal);
    }

    [SetupAction("AppPrincipal-AppOnlyPolicy")]
    public sealed class AppPrincipalAppOnlyPolicySetupAction : BaseAppPrincipalSetupAction
    {
        public AppPrincipalAppOnlyPolicySetupAction()
            : base("AppPrincipal-AppOnlyPolicy")
        {
        }

        [Browsable(true)]
        public ICondition Enabled { get; set; }
        protected override SetupActionResult ExecuteFor(SetupContext ctx, SPAppPrincipal appPrincipal)
        {
            SPAppPrincipalPermissionsManager mgr = new SPAppPrincipalPermissionsManager(ctx.Web);
            // Without Enabled the policy is left alone. Otherwise the condition result is compared
            // with the current policy, and only a mismatch triggers an update.
            if (this.Enabled == null) return SetupActionResult.Ignored;
            var allowed = ctx.Check(this.Enabled, false);
            bool updated = mgr.IsAppOnlyPolicyAllowed(appPrincipal) != allowed;
            if (updated)
            {
                mgr.UpdateAppOnlyPolicy(appPrincipal, allowed);
            }
            return SetupActionResult.Create(updated);
        }
    }
}
