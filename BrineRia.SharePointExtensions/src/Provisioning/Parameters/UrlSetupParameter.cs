using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Registered under "Url". It is shown as a URL field in the configuration dialog.
    /// </summary>
    [SetupParameter("Url")]
    [DefaultProperty("Value")]
    public sealed class UrlSetupParameter : SetupParameter
    {
        private SetupProperty value;

        public UrlSetupParameter()
            : base("Url")
        { }

        internal UrlSetupParameter(string value)
            : this()
        {
            this.Value = SetupProperty.Create(value);
        }

        /// <summary>
        /// Gets or sets the value of the parameter
        /// </summary>
        [Browsable(true)]
        public SetupProperty Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        #region SetupParameter members

        /// <summary>
        /// Gets the parameter type which will be used in the configuration dialog
        /// </summary>
        protected override SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.Url;
        }

        /// <summary>
        /// Returns the value of the parameter
        /// </summary>
        /// <param name="context">A <see cref="SetupContext"/> that represents the current context</param>
        protected override object GetValue(SetupContext context, object oldValue)
        {
            // An old value takes priority as its string form. So oldValue passed to Eval is always
            // null.
            if (oldValue != null) return oldValue.ToString();
            return context.Eval(Value, oldValue);
        }

        /// <summary>
        /// Returns the string representation of the current instance
        /// </summary>
        public override string ToString()
        {
            // Returns an empty string instead of throwing when no property is set.
            return Value == null ? string.Empty : Value.ToString();
        }
        #endregion
    }
}
