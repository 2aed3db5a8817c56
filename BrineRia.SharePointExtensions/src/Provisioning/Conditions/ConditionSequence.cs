/*
 * Registers the "And" condition: Check is true only when every nested condition passes, and
 * ToString renders the nested conditions inside braces, such as "{A : B : }".
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("And")]
	public sealed class ConditionSequence : NestableCondition, ICondition
	{
		public ConditionSequence()
            : base("And")
		{ }

        public override bool Check(SetupContext context)
        {
            foreach (ICondition c in this.Conditions)
            {
                // ConditionUtility.Check treats a null entry as false, so one null child fails the
                // whole sequence, while an empty list returns true.
                if (!ConditionUtility.Check(c, context))
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("{");
            foreach (ICondition c in this.Conditions)
            {
                sb.Append(c.ToString());
                sb.Append(" : ");
            }
            sb.Append("}");
            return sb.ToString();
        }
	}
}
