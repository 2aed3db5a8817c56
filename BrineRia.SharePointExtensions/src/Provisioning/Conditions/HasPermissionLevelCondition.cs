using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// This condition tests if the current user or one of its groups has the given permission level on the current web.
    /// </summary>
    /// <remarks>
    /// For more information you can start with <see cref="SPWeb.CurrentUser"/>.
    /// </remarks>
    [SetupCondition("HasRole")]
    public sealed class HasPermissionLevelCondition : BaseCondition
    {
        public HasPermissionLevelCondition()
            : base("HasRole")
        {
        }

        [System.ComponentModel.Browsable(true)]
        public SetupProperty Role { get; set; }        

        public override bool Check(SetupContext ctx)
        {
            // get the role definition for the given name
            var roleName = ctx.Eval(Role);
            // A role name that cannot be resolved is logged and fails the check instead of
            // throwing.
            var roleDef = RoleUtility.FindRoleDefinition(ctx.Web, roleName);
            if (roleDef == null)
            {
                ctx.Log.Info(string.Format("RoleDefinition {0} not found.", roleName));
                return false;
            }

            // The user's direct assignment is checked first, then each group the user belongs to.
            // The first match returns true.
            var user = ctx.Web.CurrentUser;
            if (ContainsRole(ctx.Web, user, roleDef))
            {
                return true;
            }
            foreach (SPGroup group in user.Groups)
            {
                if (ContainsRole(ctx.Web, group, roleDef))
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Matches by role definition Id, so different object instances of the same definition
        /// count as equal. Any exception from the lookup or the loop means "does not hold the
        /// role". Because of this, one unreadable principal cannot fail the whole check.
        /// </summary>
        private bool ContainsRole(SPWeb web, SPPrincipal principal, SPRoleDefinition roleDef)
        {
            try
            {
                SPRoleAssignment roleAssignment = web.RoleAssignments.GetAssignmentByPrincipal(principal);
                foreach (SPRoleDefinition rd in roleAssignment.RoleDefinitionBindings)
                {
                    if (rd.Id == roleDef.Id)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // access denied or other issues
            }

            return false;
        }
    }
}
