using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents a singleline text parameter
    /// </summary>
    [SetupParameter("String")]
    [DefaultProperty("Value")]
    public sealed class StringSetupParameter : SetupParameter
    {
        /// <summary>
        /// Holds a SetupProperty that is evaluated against the context and may be null.
        /// </summary>
        private SetupProperty value;

        #region costruttori
        /// <summary> 
        /// Initializes a new instance of <see cref="StringSetupParameter"/>
        /// </summary>
        public StringSetupParameter()
            : base("String")
        { }

        internal StringSetupParameter(string value)
            : this()
        {
            this.Value = SetupProperty.Create(value);
        }
        #endregion

        #region proprietà

        /// <summary>
        /// Gets or sets the value of the parameter
        /// </summary>
        [Browsable(true)]
        public SetupProperty Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
        #endregion

        #region SetupParameter members

        /// <summary>
        /// Returns the value of the parameter
        /// </summary>
        /// <param name="context">A <see cref="SetupContext"/> that represents the current context</param>
        protected override object GetValue(SetupContext context, object oldValue)
        {
            // An old value takes priority as its string form. So on the next line oldValue is
            // always null.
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
