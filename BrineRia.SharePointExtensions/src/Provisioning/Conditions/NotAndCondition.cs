/*
 * Registers the Nand condition, a nestable condition that is true when at least one child
 * condition evaluates false. It is also true when it has no children or a null child collection.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using ConditionsCollection = System.Collections.Generic.List<BrineRia.SharePointExtensions.Provisioning.Conditions.ICondition>;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("Nand")]
    public sealed class NotAndCondition : NestableCondition
    {
        public NotAndCondition() : base("Nand")
        {
        }

        public override bool Check(SetupContext context)
        {
            bool result = true;
            if (this.Conditions != null && this.Conditions.Count > 0)
            {
                result = false;
                // Children are evaluated in order through ConditionUtility.Check. The loop stops
                // at the first false child, so later children are not evaluated.
                foreach (ICondition condition in this.Conditions)
                {
                    if (!ConditionUtility.Check(condition, context))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        public override string ToString()
        {
            return ("NAND(" + base.ToString() + ")");
        }
    }
}
