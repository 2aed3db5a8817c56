/*
 * Grants an app principal a permission level on the context web. The abstract base parses the Role
 * string into an SPAppPrincipalPermissionKind and hands it, together with a permissions manager
 * for the web, to the derived ExecuteFor. The web variant compares that level with the principal's
 * current web permission and re-adds the principal only on a mismatch.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class BaseAppPrincipalPermissionsSetupAction : BaseAppPrincipalSetupAction
    {
        public BaseAppPrincipalPermissionsSetupAction(string name) : base(name)
        {
        }

        [Browsable(true)]
        public string Role { get; set; }

        protected override SetupActionResult ExecuteFor(SetupContext ctx, SPAppPrincipal appPrincipal)
        {
            SPAppPrincipalPermissionsManager appPermMgr = new SPAppPrincipalPermissionsManager(ctx.Web);
            // Parsing happens before the derived action runs, so a bad Role fails inside the base
            // class's try block and surfaces as a SetupException for the principal.
            var newRole = GetPermission(ctx, this.Role);

            return this.ExecuteFor(ctx, appPrincipal, appPermMgr, newRole);
        }

        protected abstract SetupActionResult ExecuteFor(SetupContext ctx, SPAppPrincipal appPrincipal, SPAppPrincipalPermissionsManager appPermMgr, SPAppPrincipalPermissionKind newRole);

        private static SPAppPrincipalPermissionKind GetPermission(SetupContext ctx, SetupProperty val)
        {
            return GetPermission(ctx, ctx.Eval(val));

        }
        /// <summary>
        /// Parses case-insensitively, so "write" maps to Write. An empty or null Role yields the
        /// enum's default member, and an unknown name throws.
        /// </summary>
        private static SPAppPrincipalPermissionKind GetPermission(SetupContext ctx, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return default(SPAppPrincipalPermissionKind);
            }
            return (SPAppPrincipalPermissionKind)Enum.Parse(typeof(SPAppPrincipalPermissionKind), val, true);
        }
    }

    [SetupAction("AppPrincipal-WebPermissions")]
    public sealed class AppPrincipalWebPermissionsSetupAction : BaseAppPrincipalPermissionsSetupAction
    {
        public AppPrincipalWebPermissionsSetupAction()
            : base("AppPrincipal-WebPermissions")
        {
        }

        protected override SetupActionResult ExecuteFor(SetupContext ctx, SPAppPrincipal appPrincipal, SPAppPrincipalPermissionsManager appPermMgr, SPAppPrincipalPermissionKind newRole)
        {
            SPAppPrincipalPermissionKind currentRole = appPermMgr.GetAppPrincipalWebPermission(appPrincipal);
            // Example: a current Read with Role "Write" calls AddAppPrincipalToWeb with Write and
            // reports a change, while a current Write with Role "write" only logs and reports
            // none.
            bool update = currentRole != newRole;
            if (update)
            {
                appPermMgr.AddAppPrincipalToWeb(appPrincipal, newRole);
                ctx.Log.Info($"AppPrincipal '{appPrincipal.DisplayName}' added has site permission role {newRole}");

            }
            else
            {
                ctx.Log.Info($"AppPrincipal '{appPrincipal.DisplayName}' already has web permission role {currentRole}");
            }

            return SetupActionResult.Create(update);
        }


    }
}
