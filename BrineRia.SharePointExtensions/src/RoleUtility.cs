using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Provides extensions for roles.
    /// </summary>
    public sealed class RoleUtility
    {
        #region Fields

        /// <summary>
        /// The logger is shared by all calls, since every member of this class is static.
        /// </summary>
        private static ILog s_log = LogFactory.GetLogger(typeof(RoleUtility));

        #endregion Fields

        #region Public methods

        /// <summary>
        /// Finds the definition of a given role by its name.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="roleName">The role name.</param>
        /// <returns>The role definition or <c>null</c> if the role could not be found.</returns>
        public static SPRoleDefinition FindRoleDefinition(SPWeb web, string roleName)
        {
            SPRoleDefinitionCollection roleDefinitions = web.RoleDefinitions;
            SPRoleDefinition roleDefinition = null;

            try
            {
                // The indexer throws when no definition has this name. The exception is swallowed
                // so that the type-based lookup below can still run.
                roleDefinition = roleDefinitions[roleName];
            }
            catch (Exception)
            { }

            if (roleDefinition == null)
            {
                SPRoleType roleType = SPRoleType.None;
                // The name is parsed as an SPRoleType, ignoring case, so "administrator" finds the
                // built-in Administrator definition. A failed parse or lookup leaves the result
                // null.
                try
                {
                    // for security roles
                    roleType = (SPRoleType)Enum.Parse(typeof(SPRoleType), roleName, true);
                    roleDefinition = roleDefinitions.GetByType(roleType);
                }
                catch (Exception)
                { }
            }
            return roleDefinition;
        }

        /// <summary>
        /// Check if the current user has assigned a specif role in a web (inherit or direct).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="roleName">The name of the role to verify.</param>
        /// <returns><c>True</c> if the current user has the specified role; otherwise, <c>false</c>.</returns>
        public static bool HasCurrentUserRole(SPWeb web, string roleName)
        {
            bool hasRole = false;
            try
            {
                SPRoleDefinition roleDefinition = FindRoleDefinition(web, roleName);
                // Any failure, including a missing definition, gives false instead of an
                // exception.
                hasRole = web.AllRolesForCurrentUser.Contains(roleDefinition);
            }
            catch (Exception)
            { }

            return hasRole;
        }

        /// <summary>
        /// Check if the given principal has assigned a specif role in a web (inherit or direct).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="principal">The principal.</param>
        /// <param name="roleName">The name of the role to verify.</param>
        /// <returns><c>True</c> if the given principal has the specified role; otherwise, <c>false</c>.</returns>
        public static bool HasPrincipalRole(SPWeb web, SPPrincipal principal, string roleName)
        {
            bool hasRole = false;
            try
            {
                SPRoleDefinition roleDefinition = FindRoleDefinition(web, roleName);

                SPUser user = principal as SPUser;
                foreach (SPRoleAssignment roleAssignment in web.RoleAssignments)
                {
                    // A principal counts as assigned when the assignment's member is the principal
                    // itself. For a user, it also counts when the member is one of the groups in
                    // user.Groups.
                    bool assigned = roleAssignment.Member.ID == principal.ID;
                    if (user != null)
                    {
                        foreach (SPGroup group in user.Groups)
                        {
                            assigned = assigned || roleAssignment.Member.ID == group.ID;
                        }
                    }
                    // Once hasRole is true it stays true, and the loop still visits every
                    // assignment on this web.
                    hasRole = hasRole || (assigned && roleAssignment.RoleDefinitionBindings.Contains(roleDefinition));
                }
            }
            catch (Exception)
            { }

            return hasRole;
        }

        #endregion Public methods
    }
}
