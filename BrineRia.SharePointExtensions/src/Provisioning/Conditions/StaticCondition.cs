/*
 * Supplies constant conditions. True and False are registered setup conditions that ignore the
 * context, and False is also registered as lowercase "false". StaticCondition wraps a fixed value
 * chosen when it is constructed from a bool, a string or an int.
 */
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("True")]    
    public sealed class TrueCondition : BaseCondition, ICondition
    {
        public TrueCondition() : base("True")
        {
        }

        public override bool Check(SetupContext context)
        {
            return true;
        }

        public override string ToString()
        {
            return "TRUE";
        }
    }

    [SetupCondition("False")]    
    [SetupCondition("false")]
    public sealed class FalseCondition : BaseCondition
    {
        public FalseCondition() : base("False")
        {
        }

        public override bool Check(SetupContext context)
        {
            return false;
        }

        public override string ToString()
        {
            return "FALSE";
        }
    }

    public sealed class StaticCondition : BaseCondition
    {
        /// <summary>
        /// Fixed at construction; Check returns it without consulting the context.
        /// </summary>
        private readonly bool value;

        private StaticCondition() : base("Static")
        {

        }

        internal StaticCondition(bool val): this()
        {
            value = val;
        }

        internal StaticCondition(string val): this()
        {
            // The string is converted by ConvertUtils.ParseBoolean.
            value = ConvertUtils.ParseBoolean(val);
        }

        internal StaticCondition(int val): this()
        {
            // Any non-zero value, including a negative one, means true; only 0 means false.
            value = val == 0 ? false : true;
        }

        public override bool Check(SetupContext context)
        {
            return value;
        }

        public override string ToString()
        {
            // Renders as "True" or "False", unlike the upper-case TRUE and FALSE of the registered
            // constants.
            return value.ToString();
        }
    }
}
