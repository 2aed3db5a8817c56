/*
 * Provisioning actions that add users to the SharePoint group held in the setup context. The
 * abstract base runs the shared flow: it takes login names and principals from two overridable
 * hooks and resolves logins with EnsureUser. It adds only users not already in the group and
 * reports Success when anyone was added, NoChange otherwise. The concrete actions differ only in
 * the logins they supply: a configured Login setting, the web's current user, or a fixed login
 * string.
 */
using System;
using System.Collections.Generic;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class GroupMembersSetupAction : SetupAction
    {
        #region Protected Constructors

        protected GroupMembersSetupAction()
        {

        }

        protected GroupMembersSetupAction(string name)
            : base(name)
        {

        }
        #endregion Protected Constructors

        #region Protected Methods

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPGroup group = ctx.GetSubobject<SPGroup>();
            bool changed = false;

            // log in users
            IList<string> logins = GetLogins(ctx);
            if (logins != null)
            {
                // Each login is handled on its own. A failure is logged as a warning naming the
                // group and login, and the loop moves on to the next one.
                foreach (string login in logins)
                {
                    try
                    {
                        // EnsureUser and the group change both run inside UnsafeUpdates.Restore on
                        // the context web.
                        UnsafeUpdates.Restore(ctx.Web, () =>
                        {
                            var su = ctx.Web.EnsureUser(login);
                            changed |= AddUserToGroup(ctx, group, su);
                        });
                    }
                    catch (Exception ex)
                    {
                        ctx.Log.Warn(string.Format("Failed to add login {1} to group {0}", group.Name, login), ex);
                    }
                }
            }

            // system users
            IList<SPPrincipal> principals = GetPrincipals(ctx);
            if (principals != null)
            {
                foreach (SPPrincipal principal in principals)
                {
                    // Only SPUser principals are added; any other principal is skipped without
                    // logging.
                    if (principal is SPUser)
                    {
                        try
                        {
                            UnsafeUpdates.Restore(ctx.Web, () =>
                            {
                                changed |= AddUserToGroup(ctx, group, (SPUser)principal);
                            });
                        }
                        catch (Exception ex)
                        {
                            ctx.Log.Warn(string.Format("Failed to add principal {1} ({2}) to group {0}", group.Name, principal.LoginName, principal.ID), ex);
                        }
                    }
                }
            }

            return SetupActionResult.Create(changed ? SetupResultLevel.Success : SetupResultLevel.NoChange);
        }

        /// <summary>
        /// Returns true only when the user was actually added. When the user's id is not in the
        /// group, GetByID throws SPException, which is caught and treated as absent.
        /// </summary>
        private bool AddUserToGroup(SetupContext ctx, SPGroup group, SPUser user)
        {
            if (user == null)
            {
                return false;
            }
            bool exists = false;
            try
            {
                exists = group.Users.GetByID(user.ID) != null;
            }
            catch (SPException)
            {
            }
            if (exists)
            {
                return false;
            }
            group.AddUser(user);
            ctx.Log.Info(string.Format("Added {1} ({2}) to group {0}", group.Name, user.LoginName, user.ID));
            return true;
        }

        /// <summary>
        /// Both hooks default to null, which skips that source. An action overriding neither adds
        /// nobody and returns NoChange.
        /// </summary>
        protected virtual IList<string> GetLogins(SetupContext ctx)
        {
            return null;
        }

        protected virtual IList<SPPrincipal> GetPrincipals(SetupContext ctx)
        {
            return null;
        }
        #endregion Protected Methods
    }

    [DefaultProperty("Login")]
    [SetupAction("GroupMember")]
    public sealed class GenericGroupMemberSetupAction : GroupMembersSetupAction
    {
        #region Public Constructors

        public GenericGroupMemberSetupAction()
        {

        }

        #endregion Public Constructors

        #region Public Properties

        public SetupProperty Login { get; set; }

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// The Login setting is evaluated through the context into a string collection, so one
        /// setting can supply several logins.
        /// </summary>
        protected override IList<string> GetLogins(SetupContext ctx)
        {
            return SetupProperty.GetValueAsStringCollection(this.Login, ctx);
        }

        #endregion Protected Methods
    }


    [SetupAction("GroupMember-CurrentUser")]
    public sealed class AddCurrentUserToGroupMembersSetupAction : GroupMembersSetupAction
    {
        #region Public Constructors

        public AddCurrentUserToGroupMembersSetupAction()
            : base("GroupMember-CurrentUser")
        {

        }

        #endregion Public Constructors

        #region Protected Methods

        protected override IList<string> GetLogins(SetupContext ctx)
        {
            // The web's current user, resolved with EnsureUser like any configured login.
            return new List<string> { ctx.Web.CurrentUser.LoginName };
        }


        #endregion Protected Methods
    }


    [SetupAction("GroupMember-Everyone")]
    public sealed class AddEveryoneToGroupMembersSetupAction : GroupMembersSetupAction
    {
        #region Public Constructors

        public AddEveryoneToGroupMembersSetupAction()
            : base("GroupMember-Everyone")
        {

        }

        #endregion Public Constructors

        #region Protected Methods

        protected override IList<string> GetLogins(SetupContext ctx)
        {
            // A fixed login string, resolved with EnsureUser like any other login.
            return new List<string> { "c:0(.s|true" };
        }


        #endregion Protected Methods
    }

}
