/*
 * Registers the Or condition, also reachable under the name OneOf. It is true as soon as any child
 * condition evaluates true, and false when none does or when there are no children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using ConditionsCollection = System.Collections.Generic.List<BrineRia.SharePointExtensions.Provisioning.Conditions.ICondition>;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("Or")]
    [SetupCondition("OneOf")]
    public sealed class OneOfCondition : NestableCondition, ICondition
    {
        public OneOfCondition() : base("Or")
        {
        }

        public override bool Check(SetupContext context)
        {
            foreach (ICondition condition in this.Conditions)
            {
                // A SetupException from one child is logged as a warning and that child counts as
                // not satisfied, so the remaining children are still tried. Other exception types
                // propagate to the caller.
                try
                {
                    if (ConditionUtility.Check(condition, context))
                        return true;
                }
                catch (SetupException e)
                {
                    s_log.Warn("OneOfCondition has Condition with Exception .", e);
                }
            }
            return false;
        }
        public override string ToString()
        {
            // Renders children as, for example, "[A | B | ]", with a separator after every child
            // including the last.
            System.Text.StringBuilder builder = new System.Text.StringBuilder("[");
            foreach (ICondition condition in this.Conditions)
            {
                builder.Append(condition.ToString());
                builder.Append(" | ");
            }
            builder.Append("]");
            return builder.ToString();
        }

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(OneOfCondition));
    }
}
