/*
 * Defines two user conditions on top of BaseUserCondition, which fetches the context user and
 * returns false when it is missing. IsUserVisible holds for users not hidden in the UI.
 * IsUserGuest holds for users who are share-by-email guests.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsUserVisible")]
    public sealed class IsUserVisibleCondition : BaseUserCondition
    {
        public IsUserVisibleCondition()
            : base("IsUserVisible")
        {
        }

        protected override bool CheckUser(SetupContext ctx, SPUser user)
        {
            bool result = false;

            // Visibility is the negation of the user's IsHiddenInUI flag.
            result = !user.IsHiddenInUI;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUserVisibleCondition));
    }

    [SetupCondition("IsUserGuest")]
    public sealed class IsUserGuestCondition : BaseUserCondition
    {
        public IsUserGuestCondition()
            : base("IsUserGuest")
        {
        }

        protected override bool CheckUser(SetupContext ctx, SPUser user)
        {
            bool result = false;

            // Only the guest flag is read, so whether the user is hidden in the UI does not affect
            // this result.
            result = user.IsShareByEmailGuestUser;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUserGuestCondition));
    }
}
