/*
 * Grants an app principal a site-level permission kind. The base class supplies the principal, the
 * permissions manager and the requested role. The grant is applied only when the current role
 * differs, so a repeated run reports no change.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("AppPrincipal-SitePermissions")]
    public sealed class AppPrincipalSitePermissionsSetupAction : BaseAppPrincipalPermissionsSetupAction
    {
        public AppPrincipalSitePermissionsSetupAction()
            : base("AppPrincipal-SitePermissions")
        {
        }

        protected override SetupActionResult ExecuteFor(SetupContext ctx, SPAppPrincipal appPrincipal, 
            SPAppPrincipalPermissionsManager appPermMgr, SPAppPrincipalPermissionKind newRole)
        {
            SPAppPrincipalPermissionKind currRole = appPermMgr.GetAppPrincipalSitePermission(appPrincipal);
            // Comparing first avoids calling `AddAppPrincipalToSite` when the principal already
            // holds exactly the requested kind. Both outcomes are logged.
            bool changed = currRole != newRole;
            if (changed)
            {
                appPermMgr.AddAppPrincipalToSite(appPrincipal, newRole);
                ctx.Log.Info($"AppPrincipal '{appPrincipal.DisplayName}' added has site permission role {newRole}");
            }
            else
            {
                ctx.Log.Info($"AppPrincipal '{appPrincipal.DisplayName}' already has site permission role {currRole}");
            }

            return SetupActionResult.Create(changed);
        }
    }
}
