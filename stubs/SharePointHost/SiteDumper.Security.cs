// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System.Collections;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;

namespace SharePointHost
{
    /// <summary>
    /// Security: a web's own permission levels, the groups on its people and groups page, its permissions, and the app principals.
    /// </summary>
    public static partial class SiteDumper
    {
        private static void WriteWebSecurity(TextWriter output, SPWeb web)
        {
            if (web.AssociatedGroups.Count > 0)
            {
                string groups = "";
                foreach (SPGroup group in web.AssociatedGroups)
                {
                    groups += (groups.Length == 0 ? "" : ", ") + "\"" + group.Name + "\"";
                }
                output.WriteLine("    associated groups " + groups);
            }
            if (web.HasUniqueRoleDefinitions)
            {
                foreach (SPRoleDefinition definition in web.RoleDefinitions)
                {
                    output.WriteLine("    role definition \"" + definition.Name + "\" " + definition.Type + ": " + definition.BasePermissions);
                }
            }
            if (web.HasUniqueRoleAssignments)
            {
                WriteRoleAssignments(output, "    ", web.RoleAssignments);
            }
            else
            {
                output.WriteLine("    permissions inherited");
            }
        }

        /// <summary>
        /// The group's description and the settings that differ from a new group's.
        /// </summary>
        private static string GroupSettings(SPGroup group)
        {
            return (string.IsNullOrEmpty(group.Description) ? "" : " description \"" + group.Description + "\"")
                + (group.OnlyAllowMembersViewMembership ? "" : " everyone-views-members") + (group.AllowMembersEditMembership ? " members-edit" : "")
                + (group.AllowRequestToJoinLeave ? " request-join-leave" : "");
        }

        /// <summary>
        /// SharePoint has no public list of a site's app principals; the stand-in keeps them on the root web (AppPrincipals).
        /// </summary>
        private static void WriteAppPrincipals(TextWriter output, SPSite site)
        {
            IDictionary principals = (IDictionary)typeof(SPWeb).GetProperty("AppPrincipals", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(site.RootWeb, null);
            foreach (SPAppPrincipal principal in principals.Values)
            {
                SPAppPrincipalPermissionsManager manager = new SPAppPrincipalPermissionsManager(site.RootWeb);
                output.WriteLine("  app principal " + principal.NameIdentifier + " \"" + principal.DisplayName + "\" site " + manager.GetAppPrincipalSitePermission(principal)
                    + (manager.IsAppOnlyPolicyAllowed(principal) ? " app-only" : "") + (principal.RedirectAddresses.Count > 0 ? " redirect " + principal.RedirectAddresses[0] : ""));
                foreach (SPWeb web in site.AllWebs)
                {
                    SPAppPrincipalPermissionKind kind = new SPAppPrincipalPermissionsManager(web).GetAppPrincipalWebPermission(principal);
                    if (kind != SPAppPrincipalPermissionKind.None)
                    {
                        output.WriteLine("    web " + web.ServerRelativeUrl + " " + kind);
                    }
                }
            }
        }
    }
}
