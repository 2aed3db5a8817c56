/*
 * Creates, updates or removes a permission level (role definition) on the context web. Both
 * actions return Ignored when the web inherits its role definitions. RoleDefinition creates the
 * role if it is missing. Otherwise it updates the description and base permissions where they
 * differ and calls Update only when something changed. RoleDefinition-Remove deletes the role by
 * id if it exists and returns NoChange if it does not.
 */
using System;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class RoleDefinitionSetupAction : SetupAction
    {
        protected RoleDefinitionSetupAction(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// Setup Action for SPRoleDefinition
    /// </summary>
    [SetupAction("RoleDefinition")]
    public sealed class GenericRoleDefinitionSetupAction : RoleDefinitionSetupAction
    {
        public GenericRoleDefinitionSetupAction()
            : base("RoleDefinition")
        {
        }

        /// <summary>
        /// Unique Role name
        /// </summary>
        public SetupProperty Role { get; set; }
        /// <summary>
        /// Description of the role
        /// </summary>
        public SetupProperty Description { get; set; }
        /// <summary>
        /// Base permissions for this role.
        /// </summary>
        public string Permissions { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            // Role definitions can only be edited on a web that has its own set, so an inheriting
            // web is skipped.
            if (!web.HasUniqueRoleDefinitions)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }
            string role = ctx.Eval(Role);

            // Permissions is parsed once, and the same value is used both to create the role and
            // to compare an existing one.
            SPBasePermissions perms = PermissionUtility.ParsePermissions(Permissions);

            // Stays null when an existing role already matches. SetupActionUtility.ExecuteActions
            // skips null results, so such a role adds nothing to the combined outcome.
            SetupActionResult result = null;

            SPRoleDefinition roleDef = RoleUtility.FindRoleDefinition(web, role);
            if (roleDef == null)
            {
                roleDef = new SPRoleDefinition();
                roleDef.Name = role;
                // A missing description becomes an empty string when the role is created.
                roleDef.Description = ctx.Eval(Description) ?? string.Empty;
                roleDef.BasePermissions = perms;
                web.RoleDefinitions.Add(roleDef);
                result = SetupActionResult.Create(true, "Create role {0} with {1}", role, perms);
            }
            else
            {
                bool changed = false;
                // When Description is unset, an existing description is left as it is, unlike on
                // creation.
                if (Description != null)
                {
                    string desc = ctx.Eval(Description);
                    if (roleDef.Description != desc)
                    {
                        roleDef.Description = desc;
                        changed = true;
                    }
                }

                // The flags must match exactly. Permissions present on the role but absent from
                // Permissions are removed by the assignment.
                if (roleDef.BasePermissions != perms)
                {
                    roleDef.BasePermissions = perms;
                    changed = true;
                }

                if (changed)
                {
                    // An existing definition needs Update to save its changes. A new one is saved
                    // through RoleDefinitions.Add instead.
                    roleDef.Update();
                    result = SetupActionResult.Create(true, "Updated role {0} with permissions {1}", role, perms);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Setup Action for removing SPRoleDefinition
    /// </summary>
    [SetupAction("RoleDefinition-Remove")]
    public sealed class RemoveRoleDefinitionSetupAction : RoleDefinitionSetupAction
    {
        public RemoveRoleDefinitionSetupAction()
            : base("RoleDefinition-Remove")
        {
        }

        /// <summary>
        /// Unique Role name
        /// </summary>
        public SetupProperty Role { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            if (!web.HasUniqueRoleDefinitions)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }
            string role = ctx.Eval(Role);

            SetupActionResult result = null;

            SPRoleDefinition roleDef = RoleUtility.FindRoleDefinition(web, role);
            if (roleDef != null)
            {
                // The role is deleted by the id of the definition that was found, not by name.
                web.RoleDefinitions.DeleteById(roleDef.Id);
                result = SetupActionResult.Create(true, "Delete role {0}", role);
            }
            else
            {
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }
            return result;
        }
    }
}
