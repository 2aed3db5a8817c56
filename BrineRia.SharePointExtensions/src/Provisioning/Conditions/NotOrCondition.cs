/*
 * Registers the Nor condition, which is true only when no child condition evaluates true. It stops
 * evaluating at the first true child.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using ConditionsCollection = System.Collections.Generic.List<BrineRia.SharePointExtensions.Provisioning.Conditions.ICondition>;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("Nor")]
    public sealed class NotOrCondition : NestableCondition
    {
        public NotOrCondition() : base("Nor")
        {
        }

        public override bool Check(SetupContext context)
        {
            bool result = true;
            // An empty child collection leaves the result true.
            foreach (ICondition condition in this.Conditions)
            {
                // Children are evaluated through ConditionUtility.Check, in collection order.
                if (ConditionUtility.Check(condition, context))
                {
                    result = false;
                    break;
                }
            }
            return result;
        }

        public override string ToString()
        {
            return ("NOR(" + base.ToString() + ")");
        }
    }
}
