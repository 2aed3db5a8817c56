/*
 * Registers the ListItemsCount condition, which tests the context list's item count against
 * optional inclusive bounds.
 */
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("ListItemsCount")]
    public sealed class ListItemCountCondition : ListCondition
    {
        public ListItemCountCondition() : base("ListItemsCount")
        {

        }

        private int minimum;

        [Browsable(true)]
        public int Min
        {
            get { return minimum; }
            set { minimum = value; }
        }

        private int maximum;   
        [Browsable(true)]
        public int Max
        {
            get { return maximum; }
            set { maximum = value; }
        }

        protected override bool CheckList(SetupContext ctx, SPList list)
        {
            // A bound of zero or less is ignored. With Min 5 and Max 0, a list of 3 items fails
            // and one of 500 passes; with both at 0, every list passes.
            if (Min > 0 && list.ItemCount < Min)
                return false;

            if (Max > 0 && list.ItemCount > Max)
                return false;

            return true;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ListItemCountCondition));
    }
}
