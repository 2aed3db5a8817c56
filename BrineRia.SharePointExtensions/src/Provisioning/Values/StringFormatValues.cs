/*
 * Applies a culture-aware text change to one input value. BaseStringFormatValue takes the first
 * non-null nested result through FirstValueSequence and turns it into a string. It passes that
 * string, with the culture from context.GetCurrentCulture, to the abstract Format method, which
 * each sealed subclass implements as upper, lower or title casing.
 */
using System;
using System.Globalization;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    public abstract class BaseStringFormatValue : FirstValueSequence
    {
        private string culture;

        protected BaseStringFormatValue(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        public string Culture
        {
            get { return this.culture; }
            set { this.culture = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            object val = base.GetValue(context, oldValue);
            // When no nested value gives a non-null result, the result is null and Format is never
            // called, so subclasses never receive null.
            if (val == null)
                return null;

            CultureInfo ci = context.GetCurrentCulture(this.Culture);

            return Format(val.ToString(), ci);
        }

        protected abstract string Format(string val, CultureInfo ci);
    }

    [SetupValue("UpperCase")]
    public sealed class StringUpperCaseValue : BaseStringFormatValue
    {
        public StringUpperCaseValue()
            : base("UpperCase")
        {
        }

        protected override string Format(string val, CultureInfo ci)
        {
            return val.ToUpper(ci);
        }
    }

    [SetupValue("LowerCase")]
    public sealed class StringLowerCaseValue : BaseStringFormatValue
    {
        public StringLowerCaseValue()
            : base("LowerCase")
        {
        }

        protected override string Format(string val, CultureInfo ci)
        {
            return val.ToLower(ci);
        }
    }

    [SetupValue("TitleCase")]
    public sealed class StringTitleCaseValue : BaseStringFormatValue
    {
        public StringTitleCaseValue()
            : base("TitleCase")
        {
        }

        protected override string Format(string val, CultureInfo ci)
        {
            // TextInfo.ToTitleCase capitalizes the first letter of each word but leaves
            // all-uppercase words as they are, so "hello WORLD" becomes "Hello WORLD".
            return ci.TextInfo.ToTitleCase(val);
        }
    }
}
