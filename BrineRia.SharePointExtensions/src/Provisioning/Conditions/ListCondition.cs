/*
 * Base for conditions about the list held in the setup context. Check fetches that list, answers
 * false when there is none, and otherwise hands it to the subclass's CheckList.
 */
using System.Xml.Serialization;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    public abstract class ListCondition : BaseCondition
    {
        protected ListCondition(string name) : base(name)
        {

        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            SPList list = ctx.GetSubobject<SPList>();
            if (object.ReferenceEquals(list, null))
                return false;

            result = CheckList(ctx, list);

            return result;
        }

        /// <summary>
        /// Called only with a non-null list.
        /// </summary>
        protected abstract bool CheckList(SetupContext ctx, SPList list);

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ListCondition));
    }
}
