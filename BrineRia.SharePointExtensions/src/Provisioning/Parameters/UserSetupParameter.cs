using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents a user parameter
    /// </summary>
    [SetupParameter("User")]
    [DefaultProperty("Value")]
    public sealed class UserSetupParameter : SetupParameter
    {
        private SetupProperty value;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public UserSetupParameter()
            : base("User")
        {
        }

        /// <summary>
        /// Wraps the raw text with SetupProperty.Create.
        /// </summary>
        internal UserSetupParameter(string value)
            : this()
        {
            this.Value = SetupProperty.Create(value);
        }

        /// <summary>
        /// Gets or sets the initial value of the parameter.
        /// </summary>
        [Browsable(true)]
        public SetupProperty Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        protected override SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.People;
        }


        /// <summary>
        /// A supplied value wins and is returned as its string form; only when none is given is
        /// Value evaluated against the context. With Value "u1" and no old value the result is the
        /// evaluation of "u1"; with old value 42 it is "42".
        /// </summary>
        protected override object GetValue(SetupContext context, object oldValue)
        {
            if (oldValue != null)
            {
                return oldValue.ToString();
            }

            return context.Eval<object>(this.Value, oldValue);
        }

        /// <summary>
        /// Gets the string representation of the parameter.
        /// </summary>
        /// <returns>The string representation of the parameter.</returns>
        public override string ToString()
        {
            // Value must be set first; after the parameterless constructor it is null and this
            // throws.
            return this.Value.ToString();
        }
    }
}
