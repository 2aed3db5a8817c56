/*
 * Builds a string with string.Format, using Format as the pattern and the nested values' results,
 * in order, as its arguments. The culture comes from context.GetCurrentCulture given the Culture
 * property.
 */
using System.ComponentModel;
using System.Globalization;
using System.Collections;

using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Values
{
    [SetupValue("Format")]
    public sealed class FormatValue : NestableValue, IValue
    {
        private string format;
        private string culture;

        public FormatValue()
            : base("Format")
        {
        }

        [Browsable(true)]
        public string Format
        {
            get { return this.format; }
            set { this.format = value; }
        }

        [Browsable(true)]
        public string Culture
        {
            get { return this.culture; }
            set { this.culture = value; }
        }

        protected override object GetValue(SetupContext context, object oldValue)
        {
            CultureInfo ci = context.GetCurrentCulture(this.Culture);

            ArrayList values = new ArrayList();
            foreach (IValue v in this.Values)
            {
                values.Add(v.GetValue(context, oldValue));
            }

            // Placeholder {0} is the first nested value. A null result formats as empty text,
            // while a placeholder index past the number of nested values makes string.Format throw
            // FormatException.
            return string.Format(ci, this.Format, values.ToArray());
        }
    }
}
