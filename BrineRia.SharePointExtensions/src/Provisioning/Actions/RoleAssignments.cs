using System;
using System.Linq;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Abstract class for Setup Actions that control or modify the role assignments of a securable object.
    /// </summary>
    public abstract class RoleAssigmentsSetupAction : CompositeSetupAction
    {
        protected RoleAssigmentsSetupAction()
        {
        }

        protected RoleAssigmentsSetupAction(string name) : base(name)
        {
        }

        /// <summary>
        /// Indicates if the ACL of the securable object should inherited.
        /// If true and the object has permissions assigned explicit assigned then the do not inherit status is reset
        /// If false and the object inherits permissions from then parent then do not inherits are enabled.
        /// </summary>
        public ICondition Inherit { get; set; }
        /// <summary>
        /// Indicates if the ACL is copied when the inherit status is disabled.
        /// </summary>
        public ICondition Copy { get; set; }
        /// <summary>
        /// Indicates if subscopes are removed when the inherit status is disabled.
        /// </summary>
        public ICondition ClearSubscopes { get; set; }

        /// <summary>
        /// Inheritance is adjusted before the subactions run, because role assignment actions only
        /// edit objects with unique permissions.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPSecurableObject securableObject = GetSecurableObject(ctx);

            // An unset Inherit leaves inheritance as it is.
            if (Inherit != null)
            {
                bool inherit = ConditionUtility.Check(Inherit, ctx, true);
                if (inherit)
                {
                    // Inheritance is only toggled when the current state differs, so reruns change
                    // nothing.
                    if (securableObject.HasUniqueRoleAssignments)
                    {
                        securableObject.ResetRoleInheritance();
                    }
                }
                else
                {
                    if (!securableObject.HasUniqueRoleAssignments)
                    {
                        // Copy defaults to true, keeping the current assignments. ClearSubscopes
                        // defaults to false, so child objects keep their own permissions.
                        var copyRoleAssignments = ConditionUtility.Check(Copy, ctx, true);
                        var clearSubscopes = ConditionUtility.Check(ClearSubscopes, ctx, false);
                        securableObject.BreakRoleInheritance(copyRoleAssignments, clearSubscopes);
                    }
                }
            }

            return ExecuteSubactions(ctx);
        }

        /// <summary>
        /// SPFolder and SPFile are not securable objects, so their list item is used. Other
        /// non-securable objects throw, and no subobject means the web.
        /// </summary>
        internal static SPSecurableObject GetSecurableObject(SetupContext ctx)
        {
            SPSecurableObject securableObject;
            if (ctx.Subobject != null)
            {
                if (ctx.Subobject is SPFolder)
                {
                    securableObject = ((SPFolder)ctx.Subobject).Item;
                }
                else if (ctx.Subobject is SPFile)
                {
                    securableObject = ((SPFile)ctx.Subobject).Item;
                }
                else if (ctx.Subobject is SPSecurableObject)
                {
                    securableObject = (SPSecurableObject)ctx.Subobject;
                }
                else
                {
                    throw new SetupException("Context object is NOT securable object");
                }
            }
            else
            {
                securableObject = ctx.Web;
            }
            return securableObject;
        }
    }

    /// <summary>
    /// Setup Action controlling the permission inheritance of the context object
    /// </summary>
    [SetupAction("RoleAssignments")]
    public sealed class GenericRoleAssignmentsSetupAction : RoleAssigmentsSetupAction
    {
        public GenericRoleAssignmentsSetupAction()
            : base("RoleAssignments")
        {
        }
    }
}
