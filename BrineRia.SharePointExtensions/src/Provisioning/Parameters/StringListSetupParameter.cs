using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    [SetupParameter("StringList")]
    [DefaultProperty("Value")]
    public sealed class StringListSetupParameter : SetupParameter
    {
        /// <summary>
        /// Holds a SetupProperty that is turned into a string collection when evaluated.
        /// </summary>
        private SetupProperty value;

        /// <summary> 
        /// Initializes a new instance of <see cref="StringListSetupParameter"/>
        /// </summary>
        public StringListSetupParameter()
            : base("String")
        { }

        internal StringListSetupParameter(string value)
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
            // An old value takes priority and is converted into a string list.
            if (oldValue != null)
                return CommonUtility.ConvertToStringList(oldValue);
            
            // With no old value, the configured property is evaluated against the context.
            return SetupProperty.GetValueAsStringCollection(this.Value, context);
        }

        /// <summary>
        /// Returns the string representation of the current instance
        /// </summary>
        public override string ToString()
        {
            return Value.ToString();
        }

        #endregion
    }
}
