/*
 * Registers the Not condition, which holds a single child condition and returns its negation. With
 * no child, it returns true.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("Not")]
    public sealed class NotCondition : BaseCondition, ICondition, INestableCondition
    {
        public NotCondition() : base("Not")
        {
        }

        private ICondition reversedCondition;

        public void AddCondition(ICondition condition)
        {
            // Each call replaces the stored child, so only the last condition added is negated.
            reversedCondition = condition;
        }        

        public override bool Check(SetupContext context)
        {
            bool result = true;
            if (reversedCondition != null)
                result = !reversedCondition.Check(context);
            return result;
        }

        internal override string GetMessage(SetupContext context)
        {
            // When the base supplies no message, the child's message is used only if the child
            // currently passes, which is exactly when this negation fails. A child that is not a
            // BaseCondition leaves the message null.
            string result = base.GetMessage(context);
            if (result == null)
            {
                if (reversedCondition.Check(context))
                {
                    BaseCondition baseCondition = reversedCondition as BaseCondition;
                    if (baseCondition != null)
                        result = baseCondition.GetMessage(context);
                }
            }
            return result;
        }

        public override string ToString()
        {
            return ("!(" + this.reversedCondition + ")");
        }
    }
}
