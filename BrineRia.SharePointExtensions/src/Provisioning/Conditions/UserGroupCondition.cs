/*
 * Registers the IsUserGroup condition, which is true when the context user entry is a domain group
 * rather than an individual account. With no user, the base class returns false.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsUserGroup")]
    public sealed class IsUserDomainGroupCondition : BaseUserCondition
    {
        public IsUserDomainGroupCondition() : base("IsUserGroup")
        {
        }

        protected override bool CheckUser(SetupContext ctx, SPUser user)
        {
            bool result = false;

            result = user.IsDomainGroup;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUserDomainGroupCondition));
    }
}
