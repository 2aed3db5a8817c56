/*
 * FirstValueSequence is the base for values that work on the first non-null result among their
 * nested values. StringSplitValue turns that result into a string array, and StringIndexValue
 * picks one element from a list-shaped result. An Index that nests a Split can therefore select
 * one piece of a delimited string.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System.ComponentModel;
using System.Text;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    public abstract class FirstValueSequence : NestableValue, IValue
    {
        public FirstValueSequence(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Nested values are evaluated in order and evaluation stops at the first non-null result,
        /// so later values are not evaluated. With no nested values, or only null results, the
        /// result is null.
        /// </summary>
        protected override object GetValue(SetupContext context, object oldValue)
        {
            object item = null;
            foreach (IValue v in this.Values)
            {
                item = v.GetValue(context, oldValue);
                if (item != null)
                    return item;
            }

            return null;
        }
    }

    [SetupValue("Split")]
    public sealed class StringSplitValue : FirstValueSequence
    {
        private string separator;

        public StringSplitValue()
            : base("Split")
        {
        }

        [Browsable(true)]
        public string Separator
        {
            get { return separator; }
            set { separator = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            object val = base.GetValue(context, oldValue);

            if (val == null)
                return null;

            // StringSplitOptions.None keeps empty pieces, so "a;;b" with Separator ";" gives ["a",
            // "", "b"]. Without a Separator, the splitting rules are those of
            // CommonUtility.SplitParameterList.
            if (this.Separator != null)
                return val.ToString().Split(new string[] { this.Separator }, StringSplitOptions.None);
            else
                return CommonUtility.SplitParameterList(val.ToString());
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

    [SetupValue("Index")]
    public sealed class StringIndexValue : FirstValueSequence
    {
        private SetupProperty index;

        public StringIndexValue()
            : base("Index")
        {
        }

        [Browsable(true)]
        public SetupProperty Index
        {
            get { return index; }
            set { index = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            object val = base.GetValue(context, oldValue);

            if (val == null)
                return null;

            // Arrays from StringSplitValue and lists from StringListValue both implement IList.
            // For ["a", "b"], Index 1 gives "b" and Index 2 gives null. Any other value is
            // returned unchanged, and Index is not evaluated for it.
            System.Collections.IList list = val as System.Collections.IList;
            if (list != null)
            {
                int ind = context.Eval<int>(this.Index);
                return ind < list.Count ? list[ind] : null;
            }
            return val;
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
