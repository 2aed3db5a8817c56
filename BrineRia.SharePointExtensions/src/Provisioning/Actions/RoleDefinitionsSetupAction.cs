using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class RoleDefinitionsSetupAction : CompositeSetupAction
    {
        protected RoleDefinitionsSetupAction(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Indicates if role definitions are inherited. Inheritance removed when false.
        /// </summary>
        public ICondition Inherit { get; set; }
        /// <summary>
        /// Defines when role definitions should be copied from parent when inheritance is removed.
        /// </summary>
        public ICondition Copy { get; set; }
        /// <summary>
        /// Defines if role assignment rules should be kept.
        /// </summary>
        public ICondition KeepAssignments { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // Without Inherit, the inheritance state is not touched and only the subactions run.
            // Both branches skip the root web, which has no parent to inherit from or copy from.
            if (Inherit != null)
            {
                SPWeb web = ctx.Web;
                bool inherit = ConditionUtility.Check(Inherit, ctx, true);
                if (inherit)
                {
                    if (!web.IsRootWeb
                        && web.HasUniqueRoleDefinitions)
                    {
                        // Resetting drops this web's own role definitions in favour of the
                        // parent's.
                        web.ResetRoleInheritance();
                    }
                }
                else
                {
                    if (!web.IsRootWeb && !web.HasUniqueRoleDefinitions)
                    {
                        // Both conditions are checked with true as the fallback.
                        var copyRoleAssignments = ConditionUtility.Check(Copy, ctx, true);
                        var keepRoleAssignments = ConditionUtility.Check(KeepAssignments, ctx, true);
                        web.RoleDefinitions.BreakInheritance(copyRoleAssignments, keepRoleAssignments);
                    }
                }
            }

            // The subactions run after inheritance is settled. This matters because RoleDefinition
            // actions return Ignored on a web without unique definitions.
            return ExecuteSubactions(ctx);
        }
    }

    /// <summary>
    /// Configures "Inherit from Parent" and "Copy from Parent" feature for role (permission level) definitions
    /// </summary>
    [SetupAction("RoleDefinitions")]
    public sealed class GenericRoleDefinitionsSetupAction : RoleDefinitionsSetupAction
    {
        public GenericRoleDefinitionsSetupAction()
            : base("RoleDefinitions")
        {
        }
    }
}
