/*
 * Base for conditions about the user held in the setup context. Check fetches that user, returns
 * false when there is none, and otherwise delegates to the subclass's CheckUser.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    public abstract class BaseUserCondition : BaseCondition
    {
        protected BaseUserCondition(string name)
            : base(name)
        {
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            SPUser user = ctx.GetSubobject<SPUser>();
            if (object.ReferenceEquals(user, null))
                return false;

            result = CheckUser(ctx, user);

            return result;
        }

        /// <summary>
        /// Called only with a non-null user.
        /// </summary>
        protected abstract bool CheckUser(SetupContext ctx, SPUser user);

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(BaseUserCondition));
    }
}
