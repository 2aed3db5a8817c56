/*
 * Registers the IsUser condition, which is true for a context user that is neither a domain group
 * nor an application principal. The base class returns false when no user is present.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsUser")]
    public sealed class IsUserAccountGroupCondition : BaseUserCondition
    {
        public IsUserAccountGroupCondition() : base("IsUser")
        {
        }

        protected override bool CheckUser(SetupContext ctx, SPUser user)
        {
            bool result = false;

            result = (!user.IsDomainGroup && !user.IsApplicationPrincipal);

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUserAccountGroupCondition));
    }
}
