/*
 * Registers the IsExternalList setup condition. It reads the list held in the setup context and is
 * true only when that list is backed by an external data source.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsExternalList")]
    public sealed class IsExternalListCondition : BaseCondition
    {
        public IsExternalListCondition() : base("IsExternalList")
        {

        }

        public override bool Check(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            // A context with no list makes the condition false rather than throwing.
            if (object.ReferenceEquals(list, null))
                return false;

            return (list.HasExternalDataSource);
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsExternalListCondition));
    }
}
