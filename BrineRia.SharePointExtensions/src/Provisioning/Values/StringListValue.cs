/*
 * Produces a new List<string> on each call. When there are nested values, each usable result is
 * added as its string form; otherwise the Value property is split with
 * CommonUtility.SplitParameterList.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("StringList")]
    [DefaultProperty("Value")]
    public sealed class StringListValue : NestableValue, IValue
    {
        private string value;
        private bool ignoreEmpty;

        public StringListValue()
            : base("StringList")
        {
        }

        [Browsable(true)]
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        [Browsable(true)]
        public bool IgnoreEmpty
        {
            get { return ignoreEmpty; }
            set { ignoreEmpty = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            List<string> list = new List<string>();

            // Nested values take precedence, and when any exist Value is not read at all.
            if (this.Values != null && this.Values.Count > 0)
            {
                foreach (IValue v in this.Values)
                {
                    object item = v.GetValue(context, oldValue);
                    // Null items are always dropped, while empty strings are dropped only when
                    // IgnoreEmpty is set. Items "a", "", null therefore give ["a", ""], or ["a"]
                    // with IgnoreEmpty.
                    if (item != null && !(this.ignoreEmpty && item.ToString().Length == 0))
                        list.Add(item.ToString());
                }
            }
            else
            {
                // IgnoreEmpty is not applied on this path; entries come exactly as
                // SplitParameterList returns them.
                string[] items = CommonUtility.SplitParameterList(this.Value);
                list.AddRange(items);
            }
            return list;
        }

        public override string ToString()
        {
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
