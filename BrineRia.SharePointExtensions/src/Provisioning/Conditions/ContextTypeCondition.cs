/*
 * Tests whether the context's current subobject is, or sits below, an object of a configured type,
 * as the "ContextType" setup condition. Check resolves the Type name to a runtime type through
 * CommonUtility.GetTypeForScope, tests the subobject itself, and then falls back to a search of
 * the context's subobjects unless DirectOnly is set.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("ContextType")]
    public sealed class ContextTypeCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ContextTypeCondition));

        private string type;
        private bool directOnly;

        public ContextTypeCondition()
            : base("ContextType")
        {
        }

        [Browsable(true)]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        [Browsable(true)]
        public bool DirectOnly
        {
            get { return directOnly; }
            set { directOnly = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            if (ctx.Subobject == null)
            {
                return false;
            }

            // A type name that can't be resolved makes the condition false instead of throwing.
            Type ctxType = CommonUtility.GetTypeForScope(Type);
            if (ctxType == null)
            {
                return false;
            }

            if (ctxType.IsInstanceOfType(ctx.Subobject))
            {
                return true;
            }

            // With DirectOnly false, a matching object anywhere among the context's subobjects, as
            // found by GetSubobjectOfType, also counts.
            if (!DirectOnly)
            {
                if (ctx.GetSubobjectOfType(ctxType) != null)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
