/*
 * Registers the HasUserGroups condition, which counts the groups the context user belongs to.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("HasUserGroups")]
    public sealed class HasUserGroupsCondition : BaseUserCondition
    {
        public HasUserGroupsCondition() : base("HasUserGroups")
        {
        }

        private int minimum;

        public int Minimum
        {
            get { return minimum; }
            set { minimum = value; }
        }

        protected override bool CheckUser(SetupContext ctx, SPUser user)
        {
            bool result = false;

            // A positive Minimum is inclusive: with Minimum 2, a user in 2 groups passes and a
            // user in 1 fails. A Minimum of zero or less falls back to requiring at least one
            // group.
            if ( Minimum > 0)   
                result = user.Groups.Count >= Minimum;
            else
                result = user.Groups.Count > 0;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasUserGroupsCondition));
    }
}
