/*
 * Returns the first non-null result among its nested values, through FirstValueSequence, and is
 * registered under both "First" and "Value". Its debug text joins the nested values with " : ", as
 * in "{a : b : }".
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("First")]
    [SetupValue("Value")]
    public sealed class ValueSequence : FirstValueSequence
    {
        public ValueSequence()
            : base("First")
        {
        }

        public override string ToString()
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder("{");
            foreach (IValue v in this.Values)
            {
                result.Append(v.ToString());
                result.Append(" : ");
            }
            result.Append("}");
            return result.ToString();
        }
    }
}
