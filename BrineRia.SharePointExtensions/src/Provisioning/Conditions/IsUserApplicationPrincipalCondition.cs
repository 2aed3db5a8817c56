/*
 * Registers the IsUserAppPrincipal condition, which is true when the user held in the setup
 * context is an application principal. The base class supplies that user and answers false when
 * there is none.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsUserAppPrincipal")]
    public sealed class IsUserApplicationPrincipalCondition : BaseUserCondition
    {
        public IsUserApplicationPrincipalCondition()
            : base("IsUserAppPrincipal")
        {

        }

        protected override bool CheckUser(SetupContext ctx, SPUser user)
        {
            bool result = false;

            result = user.IsApplicationPrincipal;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsUserApplicationPrincipalCondition));
    }
}
