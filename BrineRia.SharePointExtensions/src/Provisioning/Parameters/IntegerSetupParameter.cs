using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents an integer parameter
    /// </summary>
    [SetupParameter("Integer")]
    [DefaultProperty("Value")]
    public sealed class IntegerSetupParameter : SetupParameter
    {
        private SetupProperty value;

        /// <summary>
        /// Initializes a new instance of <see cref="IntegerSetupParameter"/>
        /// </summary>
        public IntegerSetupParameter()
            : base("Integer")
        { }

        /// <summary>
        /// Wraps a literal integer as the Value property.
        /// </summary>
        internal IntegerSetupParameter(int value)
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
            // oldValue is null here, so null is returned, not 0.
            if (Value == null && oldValue == null)
                return oldValue;

            // An old value takes precedence. Convert.ToInt32 throws on non-numeric strings or
            // values outside the int range, and rounds doubles to the nearest even integer: 2.5
            // gives 2 and 3.5 gives 4.
            if (oldValue != null)
                return System.Convert.ToInt32(oldValue);

            // Reached only when oldValue is null and Value is set.
            return context.Eval<int>(Value, 0);
        }

        /// <summary>
        /// Gets the parameter type which will be used in the configuration dialog
        /// </summary>
        protected override SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.Integer;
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
