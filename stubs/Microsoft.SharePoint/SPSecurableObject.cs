// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A web, list or item with role assignments: its own once inheritance is broken, its parent's before.
    /// The root web always has its own.
    /// </summary>
    public abstract partial class SPSecurableObject
    {
        /// <summary>
        /// The object whose role assignments this one inherits: the parent web, the list, the parent folder's item...;
        /// null for the root web.
        /// </summary>
        internal abstract SPSecurableObject SecurableParent { get; }

        /// <summary>
        /// The web the object is in (its own web for a web).
        /// </summary>
        internal abstract SPWeb SecurableWeb { get; }

        public bool HasUniqueRoleAssignments
        {
            get { return SecurableParent == null || SecurityState.Unique; }
        }

        public SPRoleAssignmentCollection RoleAssignments
        {
            get { return HasUniqueRoleAssignments ? OwnAssignments : SecurableParent.RoleAssignments; }
        }

        /// <summary>
        /// The nearest object, this one or an ancestor, that has its own role assignments.
        /// </summary>
        public SPSecurableObject FirstUniqueAncestorSecurableObject
        {
            get { return HasUniqueRoleAssignments ? this : SecurableParent.FirstUniqueAncestorSecurableObject; }
        }

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            BreakRoleInheritance(copyRoleAssignments, true);
        }

        /// <summary>
        /// Gives the object its own role assignments, copied from the parent's when asked.
        /// clearSubscopes is not needed here: children that inherit go on inheriting from this object.
        /// </summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            if (HasUniqueRoleAssignments)
            {
                return;
            }
            OwnAssignments.Clear();
            if (copyRoleAssignments)
            {
                foreach (SPRoleAssignment assignment in SecurableParent.RoleAssignments)
                {
                    SPRoleAssignment copy = new SPRoleAssignment(assignment.Member);
                    foreach (SPRoleDefinition definition in assignment.RoleDefinitionBindings)
                    {
                        copy.RoleDefinitionBindings.Add(definition);
                    }
                    OwnAssignments.Add(copy);
                }
            }
            SecurityState.Unique = true;
        }

        /// <summary>
        /// Drops the object's own role assignments: it inherits again. Nothing happens on the root web.
        /// </summary>
        public void ResetRoleInheritance()
        {
            if (SecurableParent == null)
            {
                return;
            }
            SecurityState.Unique = false;
            OwnAssignments.Clear();
        }

        /// <summary>
        /// The permissions the current user has here: all of them for a site collection administrator,
        /// else those of the role definitions bound to the user or to a group the user is in.
        /// </summary>
        public SPBasePermissions EffectiveBasePermissions
        {
            get { return GetUserEffectivePermissions(SecurableWeb.CurrentUser); }
        }

        internal SPBasePermissions GetUserEffectivePermissions(SPUser user)
        {
            if (user == null)
            {
                return SPBasePermissions.EmptyMask;
            }
            if (user.IsSiteAdmin)
            {
                return SPBasePermissions.FullMask;
            }
            SPBasePermissions permissions = SPBasePermissions.EmptyMask;
            foreach (SPRoleDefinition definition in RolesOf(user))
            {
                permissions |= definition.BasePermissions;
            }
            return permissions;
        }

        /// <summary>
        /// The role definitions bound here to the current user, directly or through groups.
        /// </summary>
        public SPRoleDefinitionBindingCollection AllRolesForCurrentUser
        {
            get
            {
                SPRoleDefinitionBindingCollection roles = new SPRoleDefinitionBindingCollection();
                SPUser user = SecurableWeb.CurrentUser;
                if (user != null)
                {
                    foreach (SPRoleDefinition definition in RolesOf(user))
                    {
                        roles.Add(definition);
                    }
                }
                return roles;
            }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return (EffectiveBasePermissions & permissionMask) == permissionMask;
        }

        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask)
        {
            SPUser user = SecurableWeb.SiteUsers.Find(login);
            return (GetUserEffectivePermissions(user) & permissionMask) == permissionMask;
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when the current user lacks a permission of the mask.
        /// </summary>
        public void CheckPermissions(SPBasePermissions permissionMask)
        {
            if (!DoesUserHavePermissions(permissionMask))
            {
                throw new UnauthorizedAccessException("Access denied.");
            }
        }

        private IEnumerable<SPRoleDefinition> RolesOf(SPUser user)
        {
            foreach (SPRoleAssignment assignment in RoleAssignments)
            {
                SPGroup group = assignment.Member as SPGroup;
                bool applies = assignment.Member.ID == user.ID || (group != null && group.Users.Find(user.LoginName) != null);
                if (applies)
                {
                    foreach (SPRoleDefinition definition in assignment.RoleDefinitionBindings)
                    {
                        yield return definition;
                    }
                }
            }
        }

        private SPRoleAssignmentCollection OwnAssignments
        {
            get { return SecurityState.Own; }
        }
    }

    /// <summary>
    /// Permissions, as bits.
    /// </summary>
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0x0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        DeleteVersions = 0x80,
        CancelCheckout = 0x100,
        ManagePersonalViews = 0x200,
        ManageLists = 0x800,
        ViewFormPages = 0x1000,
        AnonymousSearchAccessList = 0x2000,
        Open = 0x10000,
        ViewPages = 0x20000,
        AddAndCustomizePages = 0x40000,
        ApplyThemeAndBorder = 0x80000,
        ApplyStyleSheets = 0x100000,
        ViewUsageData = 0x200000,
        CreateSSCSite = 0x400000,
        ManageSubwebs = 0x800000,
        CreateGroups = 0x1000000,
        ManagePermissions = 0x2000000,
        BrowseDirectories = 0x4000000,
        BrowseUserInfo = 0x8000000,
        AddDelPrivateWebParts = 0x10000000,
        UpdatePersonalWebParts = 0x20000000,
        ManageWeb = 0x40000000,
        AnonymousSearchAccessWebLists = 0x80000000,
        UseClientIntegration = 0x1000000000,
        UseRemoteAPIs = 0x2000000000,
        ManageAlerts = 0x4000000000,
        CreateAlerts = 0x8000000000,
        EditMyUserInfo = 0x10000000000,
        EnumeratePermissions = 0x4000000000000000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    /// <summary>
    /// The rights of SharePoint 2003, as bits.
    /// </summary>
    [Flags]
    public enum SPRights
    {
        EmptyMask = 0x0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        CancelCheckout = 0x100,
        ManagePersonalViews = 0x200,
        ManageListPermissions = 0x400,
        ManageLists = 0x800,
        ViewFormPages = 0x1000,
        ViewPages = 0x20000,
        AddAndCustomizePages = 0x40000,
        ApplyThemeAndBorder = 0x80000,
        ApplyStyleSheets = 0x100000,
        ViewUsageData = 0x200000,
        CreateSSCSite = 0x400000,
        ManageSubwebs = 0x800000,
        CreatePersonalGroups = 0x1000000,
        ManageRoles = 0x2000000,
        BrowseDirectories = 0x4000000,
        BrowseUserInfo = 0x8000000,
        AddDelPrivateWebParts = 0x10000000,
        UpdatePersonalWebParts = 0x20000000,
        ManageWeb = 0x40000000,
        UseRemoteInterfaces = 0x20,
        ManageAlerts = 0x80,
        CreateAlerts = 0x40,
        EditMyUserInfo = 0x10,
        FullMask = -1
    }
}
