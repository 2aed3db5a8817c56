using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents an Double parameter
    /// </summary>
    [DefaultProperty("Value")]
    [SetupParameter("Double")]
    public sealed class DoubleSetupParameter : SetupParameter
    {
        private SetupProperty value;

        /// <summary>
        /// Initializes a new instance of <see cref="DoubleSetupParameter"/>
        /// </summary>
        public DoubleSetupParameter()
            : base("Double")
        { }

        /// <summary>
        /// Wraps a literal number as the Value property.
        /// </summary>
        internal DoubleSetupParameter(double value)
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
        /// Returns the value of the parameter
        /// </summary>
        /// <param name="context">A <see cref="SetupContext"/> that represents the current context</param>
        protected override object GetValue(SetupContext context, object oldValue)
        {
            // With neither a configured Value nor an old value there is nothing to convert, so the
            // result is null rather than 0.
            if (Value == null && oldValue == null)
                return null;

            if (oldValue != null)
                return System.Convert.ToDouble(oldValue);

            // Reached only when oldValue is null and Value is set.
            return context.Eval<double>(Value, 0);
        }

        /// <summary>
        /// Gets the parameter type which will be used in the configuration dialog
        /// </summary>
        protected override SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.Double;
        }

        /// <summary>
        /// Returns the string representation of the current instance
        /// </summary>
        public override string ToString()
        {
            return this.Value.ToString();
        }
        #endregion
    }
}
