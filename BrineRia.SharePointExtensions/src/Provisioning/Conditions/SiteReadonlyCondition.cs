/*
 * Registers the IsSiteReadOnly condition, which is true when the context site collection cannot be
 * written to.
 */
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsSiteReadOnly")]
    public sealed class IsSiteReadonlyCondition : BaseCondition
    {
        public IsSiteReadonlyCondition() : base("IsSiteReadOnly")
        {

        }

        private string template;

        [Browsable(true)]
        public string Template
        {
            get { return template; }
            set { template = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

             // Any one of three flags is enough: the site is marked read-only, the site is
             // write-locked, or its content database is read-only. Evaluation stops at the first
             // flag that is true.
             result = ctx.Site.ReadOnly || ctx.Site.WriteLocked || ctx.Site.ContentDatabase.IsReadOnly;

            return result;
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsSiteReadonlyCondition));
    }
}
