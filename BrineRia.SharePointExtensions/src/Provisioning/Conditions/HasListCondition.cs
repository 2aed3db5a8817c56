/*
 * Registers the HasList condition. It is true when a list named by List, or by Title when List is
 * null, can be resolved in the setup context through ListUtilityEx.GetList.
 */
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("HasList")]
    public sealed class HasListCondition : BaseCondition
    {
        public HasListCondition() : base("HasList")
        {

        }

        private string list;

        [Browsable(true)]
        public string List
        {
            get { return list; }
            set { list = value; }
        }

        private string title;

        [Browsable(true)]
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            SPWeb web = ctx.Web;

            // List takes precedence, and Title is used only when List is null, not when it is
            // empty. The condition is false when the lookup returns null.
            SPList list = ListUtilityEx.GetList(ctx, List ?? Title);
            result = !object.ReferenceEquals(list, null);
                
            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasListCondition));
    }
}
