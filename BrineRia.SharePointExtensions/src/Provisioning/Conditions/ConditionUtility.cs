/*
 * Static helpers for conditions: a null-tolerant Check with a chosen default, a factory that turns
 * raw values into ICondition instances, and a message lookup that only BaseCondition instances can
 * answer.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Values;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    internal sealed class ConditionUtility
    {
        private ConditionUtility()
        { }

        public static bool Check(ICondition condition, SetupContext context)
        {
            return Check(condition, context, false);
        }

        /// <summary>
        /// A null condition yields defaultVal instead of throwing; the two-argument overload passes
        /// false.
        /// </summary>
        public static bool Check(ICondition condition, SetupContext context, bool defaultVal)
        {
            if (condition == null)
                return defaultVal;

            return condition.Check(context);
        }

        internal static ICondition Create(object val)
        {
            if (val == null) return null;
            ICondition c = null;

            // Tests run in order, so an object implementing ICondition is kept as is; any other
            // unmatched type, such as a double, leaves c null.
            if (val is ICondition)
                c = (ICondition)val;
            else if (val is IValue)
                c = new DynamicValueCondition((IValue)val);

            else if (val is string)
                c = new StaticCondition((string)val);

            else if (val is int)
                c = new StaticCondition((int)val);

            else if (val is bool)
                c = new StaticCondition((bool)val);

            return c;
        }

        internal static string GetMessage(ICondition prerequisites, SetupContext ctx)
        {
            string msg = null;

            // Other ICondition implementations, and null, give a null message.
            if (prerequisites is BaseCondition)
                msg = ((BaseCondition)prerequisites).GetMessage(ctx);

            return msg;

        }
    }
}
