using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    [SetupParameter("Guid")]
    [DefaultProperty("Value")]
    public sealed class GuidSetupParameter : SetupParameter
    {
        /// <summary>
        /// Guid.Empty counts as "not set" in GetValue.
        /// </summary>
        private Guid value;

        public GuidSetupParameter()
            : base("Guid")
        { }

        internal GuidSetupParameter(Guid value)
            : this()
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets or sets the value of the parameter
        /// </summary>
        [Browsable(true)]
        public Guid Value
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
            // Returns null only when Value is Guid.Empty and no old value exists.
            if (Value == Guid.Empty && oldValue == null)
                return null;

            // An old value takes priority over the configured Value.
            if (oldValue != null)
            {
                if (oldValue is Guid)
                    return oldValue;

                // A string that is not in a GUID format makes Guid.Parse throw FormatException.
                return Guid.Parse(oldValue.ToString());
            }

            return this.Value;
        }

        /// <summary>
        /// Gets the parameter type which will be used in the configuration dialog
        /// </summary>
        protected override SetupConfigurationType GetParameterType()
        {
            // Shown as plain text in the configuration dialog, since there is no GUID-specific
            // type.
            return SetupConfigurationType.Text;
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
