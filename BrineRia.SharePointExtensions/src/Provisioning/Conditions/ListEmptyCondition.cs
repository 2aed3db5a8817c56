/*
 * Registers the ListEmpty condition, which is true when the context list has an item count of
 * zero. A missing list makes the inherited Check return false.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("ListEmpty")]
    public sealed class ListEmptyCondition : ListCondition
    {
        public ListEmptyCondition() : base("ListEmpty")
        {
        }

        protected override bool CheckList(SetupContext ctx, SPList list)
        {
            return (list.ItemCount == 0);
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ListEmptyCondition));
    }
}
