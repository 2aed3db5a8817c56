/*
 * Joins the results of the nested values into one string, appending each through StringBuilder,
 * with an optional Separator between items. IgnoreEmpty decides whether a null item still takes a
 * separator slot.
 */
using System.ComponentModel;
using System.Text;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("Concat")]
    public sealed class StringConcatValue : NestableValue, IValue
    {
        private string separator;
        private bool ignoreEmpty;

        public StringConcatValue()
            : base("Concat")
        {
        }

        [Browsable(true)]
        public string Separator
        {
            get { return separator; }
            set { separator = value; }
        }

        [Browsable(true)]
        public bool IgnoreEmpty
        {
            get { return ignoreEmpty; }
            set { ignoreEmpty = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            StringBuilder result = new StringBuilder();
            bool first = true;
            foreach (IValue v in this.Values)
            {
                object item = v.GetValue(context, oldValue);
                // The separator goes before every counted item except the first. With separator
                // "," and items "a", null, "b", IgnoreEmpty false gives "a,,b" and true gives
                // "a,b". Only null counts as empty here, so an empty string still takes a slot.
                if (this.Separator != null && (item != null || !this.IgnoreEmpty))
                {
                    if (first)
                        first = false;
                    else
                        result.Append(this.Separator);
                }
                if (item != null)
                    result.Append(item);
            }
            return result.ToString();
        }

        public override string ToString()
        {
            // Debug text such as "{a + b + }", with " + " after every item including the last.
            StringBuilder result = new StringBuilder("{");
            foreach (IValue v in this.Values)
            {
                result.Append(v.ToString());
                result.Append(" + ");
            }
            result.Append("}");
            return result.ToString();
        }
    }
}
