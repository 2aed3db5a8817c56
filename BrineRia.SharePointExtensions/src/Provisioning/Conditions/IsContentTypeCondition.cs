/*
 * Tests whether the content type held in the setup context equals the content type named by Type,
 * resolved against the context's web, or, with ExactMatch off, inherits from it. A context without
 * an SPContentType fails the condition.
 */
using System;
using System.ComponentModel;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsContentType")]
    public sealed class IsContentTypeCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsContentTypeCondition));

        private string type;
        private bool exactmatch;

        public IsContentTypeCondition()
            : base("IsContentType")
        {
        }

        [Browsable(true)]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        [Browsable(true)]
        public bool ExactMatch
        {
            get { return exactmatch; }
            set { exactmatch = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            SPContentType ct = null;

            ct = (SPContentType)ctx.GetSubobjectOfType(typeof(SPContentType));
            if (ct == null)
            {
                return false;
            }

            SPContentTypeId condCtId = ContentTypeUtility.GetContentTypeId(ctx.Web, this.Type);

            bool match = false;

            // IsChildOf also accepts an identical ID, so ExactMatch only narrows the test by
            // excluding derived content types.
            if (this.ExactMatch)
            {
                SPContentTypeId ctId = ct.Id;
                match = ctId.Equals(condCtId);
            }
            else
            {
                match = ct.Id.IsChildOf(condCtId);
            }

            return match;
        }
    }
}
