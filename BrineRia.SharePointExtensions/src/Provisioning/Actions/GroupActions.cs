/*
 * Provisioning actions for SharePoint groups: removing users from a group, creating or updating a
 * group, renaming it and deleting it. The member-removal actions act on the group already held by
 * the setup context. The other group actions find their target through
 * BaseGroupSetupAction.ResolveGroup, which tries an association (a standard web slot or a stored
 * property) before falling back to the evaluated name. GroupSetupAction creates a missing group,
 * reconciles its owner and settings, and links it to the web's owner, member or visitor slot or to
 * a named property. It then adjusts the quick launch list, saves the web once, and runs its child
 * actions with the group as the context object.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{

    /// <summary>
    /// Removes the logins given by the Login property from the group in the setup context. Each
    /// login is tried separately, so a failing removal is logged as a warning and the remaining
    /// logins are still processed.
    /// </summary>
    [SetupAction("GroupMember-Remove")]
    public sealed class RemoveUserFromGroupMembersSetupAction : SetupAction
    {
        public RemoveUserFromGroupMembersSetupAction()
            : base("GroupMember-Remove")
        {
        }

        public SetupProperty Login { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPGroup group = ctx.GetSubobject<SPGroup>();
            // Becomes true as soon as one removal completes without an exception, giving Success;
            // if none does, or Login yields a null list, the result is NoChange.
            bool changed = false;

            IList<string> logins = GetLogins(ctx);
            if (logins != null)
            {
                foreach (string login in logins)
                {
                    try
                    {
                        SPWeb web = ctx.Web;
                        UnsafeUpdates.Restore(web, () => group.Users.Remove(login));

                        changed = true;
                    }
                    catch (Exception e)
                    {
                        ctx.Log.Warn(String.Format("Failed to remove login {1} from group {0}", group.Name, login), e);
                    }
                }
            }

            return SetupActionResult.Create(changed ? SetupResultLevel.Success : SetupResultLevel.NoChange);
        }

        private IList<string> GetLogins(SetupContext ctx)
        {
            return SetupProperty.GetValueAsStringCollection(Login, ctx);
        }
    }

    /// <summary>
    /// Removes every user from the group in the setup context.
    /// </summary>
    [SetupAction("GroupMember-RemoveAll")]
    public sealed class RemoveAllUsersFromGroupMembersSetupAction : SetupAction
    {
        public RemoveAllUsersFromGroupMembersSetupAction()
            : base("GroupMember-RemoveAll")
        {
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPGroup group = ctx.GetSubobject<SPGroup>();
            bool changed = false;

            // Login names are copied into a separate list before any removal, so the group's user
            // collection is not modified while it is being enumerated.
            List<string> logins = new List<string>();
            foreach (SPUser user in group.Users)
            {
                logins.Add(user.LoginName);
            }

            foreach (string login in logins)
            {
                try
                {
                    SPWeb web = ctx.Web;
                    UnsafeUpdates.Restore(web, () => group.Users.RemoveCollection(logins.ToArray()));
                    changed = true;
                }
                catch (Exception e)
                {
                    ctx.Log.Warn(String.Format("Failed to remove login {1} from group {0}", group.Name, login), e);
                }
            }

            return SetupActionResult.Create(changed ? SetupResultLevel.Success : SetupResultLevel.NoChange);
        }
    }

    /// <summary>
    /// Container action that only runs its child actions and has no object of its own.
    /// </summary>
    [SetupAction("Groups")]
    public sealed class GroupsSetupAction : CompositeSetupAction
    {
        public GroupsSetupAction()
            : base("Groups")
        {
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            return ExecuteSubactions(ctx);
        }
    }

    /// <summary>
    /// Shared base for the create, rename and remove group actions, holding the Name and
    /// Association properties and the lookup that turns them into an existing group.
    /// </summary>
    public abstract class BaseGroupSetupAction : CompositeSetupAction
    {
        protected BaseGroupSetupAction()
            : base()
        {
        }

        // Common property
        public SetupProperty Name { get; set; }
        public SetupProperty Association { get; set; }

        /// <summary>
        /// Association wins over Name: if it resolves to a group id, that group is used, and the
        /// name lookup runs only when no group was found that way. groupName is returned even when
        /// the group came from the association, so callers can use it for creating or logging.
        /// </summary>
        protected void ResolveGroup(SetupContext ctx, SPWeb web, out SPGroup group, out string groupName)
        {
            group = null;
            groupName = GetGroupName(ctx);

            int? groupId = GetAssociatedGroupId(ctx, web);
            if (groupId.HasValue)
            {
                group = GroupUtility.GetGroupById(web, groupId);
            }

            if (group == null && groupName != null)
            {
                group = GroupUtility.GetGroupByName(web, groupName, true);
            }
        }

        /// <summary>
        /// Evaluates Name and trims it, so "  Approvers " becomes "Approvers"; a null or empty
        /// result is returned unchanged, and a null name makes ResolveGroup skip the name lookup.
        /// </summary>
        protected virtual string GetGroupName(SetupContext ctx)
        {
            string name = ctx.Eval(Name);
            if (!String.IsNullOrEmpty(name))
            {
                name = name.Trim();
            }

            return name;
        }

        /// <summary>
        /// Returns null when no Association is configured. ToUpper makes the match ignore case, so
        /// "owners", "Owner" and "OWNERS" all select the web's associated owner group. Any other
        /// text is passed to GroupUtility.GetGroupId as a key, the same string that AssociateGroup
        /// hands to GroupUtility.StoreGroupId.
        /// </summary>
        private int? GetAssociatedGroupId(SetupContext ctx, SPWeb web)
        {
            if (Association == null)
                return null;

            string assocValue = ctx.Eval(Association);

            switch (assocValue.ToUpper())
            {
                case "OWNER":
                case "OWNERS":
                    return GroupUtility.GetGroupId(web.AssociatedOwnerGroup);
                case "MEMBER":
                case "MEMBERS":
                     return GroupUtility.GetGroupId(web.AssociatedMemberGroup);
                case "VISITOR":
                case "VISITORS":
                     return GroupUtility.GetGroupId(web.AssociatedVisitorGroup);
                default:
                    {
                        // Try to find property within the web
                        return GroupUtility.GetGroupId(web, assocValue);
                    }
            }
        }

    }

    /// <summary>
    /// Creates or updates a group and applies its description, owner, membership settings,
    /// association and quick launch placement. ViewMembership, EditMembership and AllowRequest are
    /// conditions evaluated through ctx.Check.
    /// </summary>
    public abstract class GroupSetupAction : BaseGroupSetupAction
    {
        protected GroupSetupAction()
            : base()
        {
        }

        public SetupProperty Description { get; set; }
        public SetupProperty Owner { get; set; }
        public ICondition ViewMembership { get; set; }
        public ICondition EditMembership { get; set; }
        public ICondition AllowRequest { get; set; }
        /// <summary>
        /// Null leaves the quick launch list alone; true adds the group to it and false removes the
        /// group from it.
        /// </summary>
        public Boolean? AddToQuicklaunch { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            return ExecuteGroup(ctx);
        }

        /// <summary>
        /// Takes the create flag from CreateIfNotExists, which returns true unless a subclass
        /// overrides it.
        /// </summary>
        protected SetupActionResult ExecuteGroup(SetupContext ctx)
        {
            return ExecuteGroup(ctx, CreateIfNotExists(ctx));
        }

        /// <summary>
        /// Returns null without changing anything when the group does not exist and either creation
        /// is off or no name is available.
        /// </summary>
        protected SetupActionResult ExecuteGroup(SetupContext ctx, bool createIfNotExists)
        {
            SPWeb web = ctx.Web;

            SPGroup group;
            string groupName;

            ResolveGroup(ctx, web, out group, out groupName);
            if (group == null)
            {
                if (createIfNotExists && groupName != null)
                {
                    // isSet records that the current user is the temporary owner, so after
                    // creation the group is made its own owner instead.
                    bool isSet = false;
                    SPMember owner = null;
                    // A new group's owner is the principal named by Owner, otherwise the web's
                    // associated owner group, and otherwise the current user.
                    if (Owner != null)
                    {
                        string ownerName = ctx.Eval(Owner);
                        if (!String.IsNullOrEmpty(ownerName))
                        {
                            owner = PrincipalUtility.FindPrincipal(web, ownerName);
                        }
                    }
                    if (owner == null)
                    {
                        owner = web.AssociatedOwnerGroup;
                        if (owner == null)
                        {
                            owner = web.CurrentUser;
                            isSet = true;
                        }
                    }

                    UnsafeUpdates.Restore(web, () => web.SiteGroups.Add(groupName, owner, null, ctx.Eval(Description)));

                    // Try find the group
                    group = PrincipalUtility.FindGroup(web, groupName);
                    // SiteGroups.Add does not return the group, so the group is looked up again by
                    // name. If that fails, the action ends with an Error result before any
                    // configuration or child actions run.
                    if (group == null)
                    {
                        string msg = String.Format("Group {0} was created, but not found under this name", groupName);
                        ctx.Log.Error(msg);

                        return SetupActionResult.Create(SetupResultLevel.Error, msg);
                    }
                    ctx.Log.Info(String.Format("Created group {1} [{0}]", group.ID, group.Name));

                    if (isSet)
                    {
                        group.Owner = group;
                        UnsafeUpdates.Restore(web, () => group.Update());
                    }
                }

                else
                {
                    return null;
                }
            }

            else
            {
                // Change the owner
                SPMember newOwner = null;
                // For an existing group, the owner changes only when Owner evaluates to a
                // non-empty name that resolves to a principal whose ID differs from the current
                // owner's; otherwise the owner is left as it is.
                if (Owner != null)
                {
                    string ownerName = ctx.Eval(Owner);
                    if (!String.IsNullOrEmpty(ownerName))
                    {
                        newOwner = PrincipalUtility.FindPrincipalGroupOrAssocationFirst(web, ownerName);
                    }
                    else if (newOwner != null)
                    {
                        newOwner = web.AssociatedOwnerGroup;
                    }
                }

                if (newOwner != null && newOwner.ID != group.Owner.ID)
                {
                    ctx.Log.Info(String.Format("Changing owner of group {1} [{0}] to {2}", group.ID, group.Name, newOwner.ID));
                    group.Owner = newOwner;
                    UnsafeUpdates.Restore(web, () => group.Update());
                }
            }

            // Change
            ConfigureGroup(ctx, group);

            // Associate
            bool changedWeb = false;
            // Both helpers change the web object only in memory; |= records whether either of them
            // did, so web.Update runs at most once.
            changedWeb |= AssociateGroup(ctx, web, group);
            changedWeb |= AddGroupToQuicklaunch(ctx, web, group);

            if (changedWeb) UnsafeUpdates.Restore(web, () => web.Update());

            // Child actions run with the group as their context object, after the group and web
            // changes above.
            return ExecuteSubactionsForObject(ctx, group);
        }

        protected virtual bool CreateIfNotExists(SetupContext ctx)
        {
            return true;
        }

        #region Privates

        /// <summary>
        /// Each setting is compared only when it is configured and written only when it differs, so
        /// a rerun with the same settings leaves the group untouched. group.Update is called once
        /// at the end if anything changed.
        /// </summary>
        private void ConfigureGroup(SetupContext ctx, SPGroup group)
        {
            bool changed = false;

            if (Description != null)
            {
                string newDescription = ctx.Eval(Description);
                if (group.Description != newDescription)
                {
                    group.Description = newDescription;
                    changed = true;
                }
            }

            if (ViewMembership != null)
            {
                bool newOnlyAllowMembersViewMembership = ctx.Check(ViewMembership);
                if (group.OnlyAllowMembersViewMembership != newOnlyAllowMembersViewMembership)
                {
                    group.OnlyAllowMembersViewMembership = newOnlyAllowMembersViewMembership;
                    changed = true;
                }
            }

            if (EditMembership != null)
            {
                bool newAllowMembersEditMembership = ctx.Check(EditMembership);
                if (group.AllowMembersEditMembership != newAllowMembersEditMembership)
                {
                    group.AllowMembersEditMembership = newAllowMembersEditMembership;
                    changed = true;
                }
            }

            if (AllowRequest != null)
            {
                bool newAllowRequestToJoinLeave = ctx.Check(AllowRequest);
                if (group.AllowRequestToJoinLeave != newAllowRequestToJoinLeave)
                {
                    group.AllowRequestToJoinLeave = newAllowRequestToJoinLeave;
                    changed = true;
                }
            }

            if (changed)
            {
                ctx.Log.Info(String.Format("Group {0} updated", group.Name));
                group.Update();
            }
        }

        /// <summary>
        /// Sets the web's owner, member or visitor slot when it is empty or holds a group with a
        /// different ID, and reports true. For any other Association text, the group id is stored
        /// under that key through GroupUtility.StoreGroupId and the result stays false, so that
        /// branch alone does not trigger web.Update in ExecuteGroup.
        /// </summary>
        private bool AssociateGroup(SetupContext ctx, SPWeb web, SPGroup group)
        {
            if (Association == null) return false;

            bool changed = false;

            string assocValue = ctx.Eval(Association);

            switch (assocValue.ToUpper())
            {
                case "OWNER":
                case "OWNERS":
                    {
                        if (web.AssociatedOwnerGroup == null
                            || web.AssociatedOwnerGroup.ID != group.ID)
                        {
                            web.AssociatedOwnerGroup = group;
                            changed = true;
                            ctx.Log.Debug(String.Format("Associated group {0} as owner", group.Name));
                        }
                    }
                    break;

                case "MEMBER":
                case "MEMBERS":
                    {
                        if (web.AssociatedMemberGroup == null
                            || web.AssociatedMemberGroup.ID != group.ID)
                        {
                            web.AssociatedMemberGroup = group;
                            changed = true;
                            ctx.Log.Debug(String.Format("Associated group {0} as member", group.Name));
                        }
                    }
                    break;

                case "VISITOR":
                case "VISITORS":
                    {
                        if (web.AssociatedVisitorGroup == null
                            || web.AssociatedVisitorGroup.ID != group.ID)
                        {
                            web.AssociatedVisitorGroup = group;
                            changed = true;

                            ctx.Log.Debug(String.Format("Associated group {0} as visitor", group.Name));
                        }
                    }
                    break;

                default:
                    {
                        GroupUtility.StoreGroupId(web, group, assocValue);

                        ctx.Log.Debug(String.Format("Associated group '{0}' with property {1}", group.Name, assocValue));
                    }
                    break;

            }

            return changed;
        }

        /// <summary>
        /// Returns whatever the add or remove helper reports as changed, and false when
        /// AddToQuicklaunch is unset.
        /// </summary>
        private bool AddGroupToQuicklaunch(SetupContext ctx, SPWeb web, SPGroup group)
        {
            if (!AddToQuicklaunch.HasValue)
                return false;

            bool changed = false;
            if (AddToQuicklaunch.Value)
            {
                changed = GroupUtility.AddToAssociatedGroupList(web, group);
            }
            else
            {
                changed = GroupUtility.RemoveFromAssociatedGroupList(web, group);
            }

            return changed;
        }

        #endregion


    }

    [SetupAction("Group")]
    public sealed class GenericGroupSetupAction : GroupSetupAction
    {
        public GenericGroupSetupAction()
        {
        }
    }

    /// <summary>
    /// Works like Group, except that the name is the trimmed GroupPrefix, a space and the trimmed
    /// Name: GroupPrefix " HR " with Name "Editors" gives "HR Editors".
    /// </summary>
    [SetupAction("PrefixGroup")]
    public sealed class PrefixGroupSetupAction : GroupSetupAction
    {
        public PrefixGroupSetupAction()
        {
        }

        public SetupProperty GroupPrefix { get; set; }

        protected override String GetGroupName(SetupContext ctx)
        {
            String groupPrefix = ctx.Eval(GroupPrefix);
            groupPrefix = groupPrefix.Trim();

            return groupPrefix + " " + base.GetGroupName(ctx);
        }
    }

    /// <summary>
    /// Renames the group found by ResolveGroup to the evaluated NewName. A missing group or an
    /// unchanged name gives NoChange with a warning; an exception while renaming is turned into an
    /// Error result instead of being thrown.
    /// </summary>
    [SetupAction("Group-Rename")]
    public sealed class RenameGroupSetupAction : BaseGroupSetupAction
    {
        public RenameGroupSetupAction()
        {
        }

        public SetupProperty NewName { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            SPGroup group;
            string groupName;

            ResolveGroup(ctx, web, out group, out groupName);
            if (group == null)
            {
                ctx.Log.Warn(String.Format("Group not found {0}", groupName));
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            String newName = ctx.Eval(NewName);

            if (group.Name == newName)
            {
                ctx.Log.Warn(String.Format("Group name already {0}", newName));
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            try
            {
                group.Name = newName;
                group.Update();

                return SetupActionResult.Create(SetupResultLevel.Success);
            }
            catch (Exception)
            {
                return SetupActionResult.Create(SetupResultLevel.Error, String.Format("Could not rename sharepoint group '{0}'.", group.Name));
            }
        }
    }

    /// <summary>
    /// Deletes the group found by ResolveGroup from the site collection's groups by its current
    /// name. A missing group gives only a warning with NoChange, and an exception becomes an Error
    /// result.
    /// </summary>
    [SetupAction("Group-Remove")]
    public sealed class RemoveGroupSetupAction : BaseGroupSetupAction
    {
        public RemoveGroupSetupAction()
            : base()
        {
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPWeb web = ctx.Web;

            SPGroup group;
            string groupName;

            ResolveGroup(ctx, web, out group, out groupName);
            if (group == null)
            {
                ctx.Log.Warn(String.Format("Group not found {0}", groupName));
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }
            try
            {
                web.SiteGroups.Remove(group.Name);

                return SetupActionResult.Create(SetupResultLevel.Success);
            }
            catch (Exception)
            {
                return SetupActionResult.Create(SetupResultLevel.Error, String.Format("Could not remove sharepoint group '{0}'.", group.Name));
            }
        }

    }

}
