/*
 * Grants one principal a set of role definitions on a securable object. Execute resolves the
 * principal and the object and requires the object to have unique permissions. It then passes the
 * requested roles to ConfigureAssignment. That method either creates a new assignment or
 * reconciles an existing one: it adds missing bindings and, when RemoveAdditional holds, drops
 * bindings that were not requested, except Guest bindings. BasicRoleAssignmentSetupAction turns
 * the Roles property into definitions. The sealed subclasses differ only in how they find the
 * principal and, for groups, the object: by name, by group association, as Everyone, or from a
 * scope context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class RoleAssignmentSetupAction : SetupAction
    {
        /// <summary>
        /// Returning null makes Execute stop with the "No principal found" warning.
        /// </summary>
        protected abstract SPPrincipal GetPrincipal(SetupContext ctx);

        /// <summary>
        /// May return null or an empty list. ConfigureAssignment counts either as zero requested
        /// roles.
        /// </summary>
        protected abstract IEnumerable<SPRoleDefinition> GetRoles(SetupContext ctx);

        protected RoleAssignmentSetupAction(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Defines if additional role assigments will be deleted. Default is false.
        /// </summary>
        [SetupProperty(false)]
        public ICondition RemoveAdditional { get; set; }

        /// <summary>
        /// Checks run in order: principal, securable object, unique permissions. Roles are resolved
        /// only after all three pass.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPPrincipal principal = GetPrincipal(ctx);
            if (principal == null)
            {
                ctx.Log.Debug("No Principal");
                return SetupActionResult.CreateWarning("No principal found");
            }

            SPSecurableObject securableObject = GetSecurableObject(ctx);
            if (securableObject == null)
            {
                return SetupActionResult.CreateWarning("No securable object");
            }

            // Inheritance is never broken here. An object that inherits permissions only produces
            // a warning, and its assignments stay untouched.
            if (!securableObject.HasUniqueRoleAssignments)
            {
                return SetupActionResult.CreateWarning("Object has inherited permissions");
            }

            IEnumerable<SPRoleDefinition> roledefinitions = GetRoles(ctx);

            return ConfigureAssignment(ctx, securableObject, principal, roledefinitions);
        }


        protected virtual SPSecurableObject GetSecurableObject(SetupContext ctx)
        {
            // The default maps the context subobject: a folder or file becomes its list item,
            // another securable object is used as is, no subobject means the web, and anything
            // else throws SetupException.
            return RoleAssigmentsSetupAction.GetSecurableObject(ctx);
        }


        private SetupActionResult ConfigureAssignment(SetupContext ctx, SPSecurableObject secObj, SPPrincipal principal, IEnumerable<SPRoleDefinition> roledefinitions)
        {
            bool changed = false;
            // An unset RemoveAdditional counts as false.
            bool removeRoles = ConditionUtility.Check(RemoveAdditional, ctx, false);

            SPRoleAssignment ra = null;
            // Count() enumerates the sequence, and a null sequence counts as zero.
            int requestedcount = roledefinitions == null ? 0 : roledefinitions.Count();
            // Zero roles without removal leaves nothing to do. Zero roles with removal continues,
            // so that existing bindings can be stripped.
            if (requestedcount <= 0 && !removeRoles)
            {
                ctx.Log.Warn("No Roles defined");
                return SetupActionResult.CreateWarning("No roles defined");
            }

            if (ctx.Log.IsDebugEnabled)
            {
                ctx.Log.Debug(string.Format("Assigning {1} roles to principal {0} for object {2}", principal.LoginName, requestedcount, SharePointUtility.GetServerRelativeUrl(secObj)));
            }

            try
            {
                // GetAssignmentByPrincipal throws ArgumentException when the principal has no
                // assignment. Both catch blocks leave ra null, so the code below then creates a
                // new assignment.
                ra = secObj.RoleAssignments.GetAssignmentByPrincipal(principal);
            }
            catch (ArgumentException)
            {
                // Principal not found
                ctx.Log.Debug(string.Format("Assignment for principal {0} not found.", principal.LoginName));
            }
            catch (Exception ex)
            {
                // we don't care anymore for logins of the same group as used with distinct names by the provider
                ctx.Log.Warn(string.Format("Assignment for principal {0} throws error.", principal.LoginName), ex);
            }

            if (ra == null)
            {
                // Reaching here with zero roles means removeRoles is true. A principal without an
                // assignment then has nothing to strip, so the result is Ignored.
                if (requestedcount <= 0)
                {
                    if (removeRoles)
                    {
                        if (ctx.Log.IsInfoEnabled)
                        {
                            ctx.Log.Info(string.Format("Principal {0} has no existing role assignment. skipping", principal.LoginName));
                        }

                        return SetupActionResult.Ignored;
                    }
                }

                // Needs to configure a new role assignment entry first
                if (ctx.Log.IsInfoEnabled)
                {
                    ctx.Log.Info(string.Format("Creating new role assignment for {0}", principal.LoginName));
                }
                // When this line runs, the requested count is above zero, so roledefinitions is
                // not null when it is enumerated.
                ra = new SPRoleAssignment(principal);
                foreach (SPRoleDefinition role in roledefinitions)
                {
                    ra.RoleDefinitionBindings.Add(role);
                }
                // Adding to RoleAssignments stores the new assignment with its bindings, so no
                // separate Update call follows.
                secObj.RoleAssignments.Add(ra);
                changed = true;
            }
            else
            {
                int added = 0, removed = 0;
                bool dataChanged = false;


                if (removeRoles)
                {
                    // remove additional
                    IList<SPRoleDefinition> removals = new List<SPRoleDefinition>();
                    // Removals are collected first and applied afterwards, because removing
                    // bindings while enumerating RoleDefinitionBindings would change the
                    // collection being iterated. Bindings of type Guest are always kept.
                    foreach (SPRoleDefinition liveRoleBinding in ra.RoleDefinitionBindings)
                    {
                        if (liveRoleBinding.Type != SPRoleType.Guest
                            && !roledefinitions.Contains(liveRoleBinding))
                        {
                            removals.Add(liveRoleBinding);
                        }
                    }

                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug(string.Format("Found {0} roles to remove", removals.Count));
                    }

                    foreach (SPRoleDefinition additional in removals)
                    {
                        ra.RoleDefinitionBindings.Remove(additional);
                        ++removed;
                        dataChanged = true;
                    }
                }
                // Example: existing bindings are Read, Contribute and a Guest binding, requested
                // roles are Read and Design, and RemoveAdditional holds. Contribute is removed and
                // Design is added, giving removed=1 and added=1. The Guest binding stays.
                foreach (SPRoleDefinition rd in roledefinitions)
                {
                    if (!ra.RoleDefinitionBindings.Contains(rd))
                    {
                        ra.RoleDefinitionBindings.Add(rd);
                        dataChanged = true;
                        ++added;
                    }
                }
                if (dataChanged)
                {
                    if (ctx.Log.IsInfoEnabled)
                    {
                        ctx.Log.Info(string.Format("Adding {1} roles for principal '{0}', Removing {2} roles",
                                 principal.LoginName, added, removed));
                    }

                    // Update is what saves binding changes on an existing assignment. It is
                    // skipped when nothing differed.
                    ra.Update();

                    changed = dataChanged;
                }
            }
            // The changed flag is passed as the outcome. It stays false when the existing
            // assignment already matched.
            return SetupActionResult.Create(changed);
        }
    }

    public abstract class BasicRoleAssignmentSetupAction : RoleAssignmentSetupAction
    {
        protected BasicRoleAssignmentSetupAction(string name)
            : base(name)
        {
        }

        [SetupProperty(true)]
        public SetupProperty Roles { get; set; }

        protected override IEnumerable<SPRoleDefinition> GetRoles(SetupContext ctx)
        {
            // An unset Roles gives null, which ConfigureAssignment treats as zero requested roles.
            if (Roles == null)
            {
                return null;
            }
            IList<SPRoleDefinition> roleDefs = new List<SPRoleDefinition>();

            var roles = SetupProperty.GetValueAsStringCollection(Roles, ctx);
            if (roles != null)
            {
                foreach (string roleId in roles)
                {
                    // Names that do not resolve are dropped silently. A list in which no name
                    // resolves gives an empty list, which counts as zero roles.
                    SPRoleDefinition roleDef = RoleUtility.FindRoleDefinition(ctx.Web, roleId);
                    if (roleDef != null)
                    {
                        roleDefs.Add(roleDef);
                    }
                }
            }
            return roleDefs;
        }
    }

    /// <summary>
    /// Setup Action for Unknown Principal
    /// </summary>
    [SetupAction("RoleAssignment")]
    public sealed class GenericRoleAssignmentSetupAction : BasicRoleAssignmentSetupAction
    {
        public GenericRoleAssignmentSetupAction()
            : base("RoleAssignment")
        {
        }

        [SetupProperty(true)]
        public SetupProperty Member { get; set; }

        public bool? EnsureUser { get; set; }

        protected override SPPrincipal GetPrincipal(SetupContext ctx)
        {

            // EvalRaw can return an SPPrincipal directly. Any other value is turned into a name
            // for lookup.
            var member = ctx.EvalRaw(Member);
            if (member == null)
            {
                return null;
            }

            if (member is SPPrincipal)
            {
                return (SPPrincipal)member;
            }

            string nameOrGroup = member.ToString();

            if (string.IsNullOrEmpty(nameOrGroup))
            {
                return null;
            }

            SPPrincipal principal = PrincipalUtility.FindPrincipalGroupOrAssocationFirst(ctx.Web, nameOrGroup, true);

            if (principal == null)
            {
                // EnsureUser defaults to false, so an unknown name yields null and the "No
                // principal found" warning.
                if (EnsureUser.GetValueOrDefault(false))
                {
                    // EnsureUser can add the user to the web, so the call runs inside
                    // UnsafeUpdates.Run.
                    UnsafeUpdates.Run(ctx.Web, () => { principal = ctx.Web.EnsureUser(nameOrGroup); });
                }
            }
            return principal;
        }
    }


    /// <summary>
    /// Setup Action for Associated Groups
    /// </summary>
    [SetupAction("GroupRoleAssignment")]
    public sealed class AssociatedGroupRoleAssignmentSetupAction : BasicRoleAssignmentSetupAction
    {
        public AssociatedGroupRoleAssignmentSetupAction()
            : base("GroupRoleAssignment")
        {
        }

        public SetupProperty Association { get; set; }

        protected override SPPrincipal GetPrincipal(SetupContext ctx)
        {
            // Without an Association, the principal is the SPGroup subobject of the context, which
            // may be null.
            if (Association == null)
            {
                return ctx.GetSubobject<SPGroup>();
            }
            string assoc = ctx.Eval(Association);
            return GroupUtility.GetAssociatedGroup(ctx.Web, assoc);
        }

        protected override SPSecurableObject GetSecurableObject(SetupContext ctx)
        {
            // An SPGroup is not a securable object, so the base lookup would throw for a group
            // context. The group's parent web is used instead.
            var group = ctx.GetSubobject<SPGroup>();
            if (group == null)
            {
                return base.GetSecurableObject(ctx);
            }
            return group.ParentWeb;
        }
    }

    /// <summary>
    /// Setup Action for "Everyone"
    /// </summary>
    [SetupAction("EveryoneRoleAssignment")]
    public sealed class EveryoneRoleAssignmentSetupAction : BasicRoleAssignmentSetupAction
    {
        public EveryoneRoleAssignmentSetupAction()
            : base("EveryoneRoleAssignment")
        {
        }

        public bool? EnsureUser { get; set; }

        protected override SPPrincipal GetPrincipal(SetupContext ctx)
        {

            string id = PrincipalUtility.GetEveryoneUserLogin();

            // An empty Everyone login ends the lookup with null, which gives the "No principal
            // found" warning.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            SPPrincipal principal = PrincipalUtility.FindEveryoneUser(ctx.Web);

            if (principal == null)
            {
                if (EnsureUser.GetValueOrDefault(false))
                {
                    UnsafeUpdates.Run(ctx.Web, () => { principal = ctx.Web.EnsureUser(id); });
                }
            }

            return principal;
        }
    }

    /// <summary>
    /// Sets a specific role to a principal / group
    /// </summary>
    [SetupAction("ContextRoleAssignment")]
    public sealed class ContextRoleAssignmentSetupAction : BasicRoleAssignmentSetupAction
    {
        public ContextRoleAssignmentSetupAction()
            : base("ContextRoleAssignment")
        {
        }

        [SetupProperty(true)]
        public SetupProperty Key { get; set; }

        private string scope;
        [System.ComponentModel.Browsable(true)]
        public string Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        protected override SPPrincipal GetPrincipal(SetupContext ctx)
        {
            // Scope names another context. If it is not found, the action warns and returns null.
            var subCtx = ctx.GetScopeContext(Scope);
            if (subCtx == null)
            {
                ctx.Log.Warn(string.Format("Target Scope {0} not found", Scope));
                return null;
            }

            string groupKey = ctx.Eval(Key);
            if (string.IsNullOrEmpty(groupKey))
            {
                ctx.Log.Warn(string.Format("No context Key {0} defined", Key));
                return null;
            }
            // Values stored under the key that are not principals give null through the as cast.
            object obj = subCtx[groupKey];
            return obj as SPPrincipal;
        }
    }
}
