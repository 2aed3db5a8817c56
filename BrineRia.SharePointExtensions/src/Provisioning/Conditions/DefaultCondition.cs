/*
 * Registers the "Condition" tag as a condition that never matches: Check always returns false and
 * ToString prints "FALSE".
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("Condition")]
    public sealed class DefaultCondition : BaseCondition, ICondition
    {
        public DefaultCondition()
            : base("Condition")
        { }

        public override bool Check(SetupContext context)
        {
            return false;
        }

        public override string ToString()
        {
            return "FALSE";
        }
    }
}
