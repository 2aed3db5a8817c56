using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents an boolean parameter
    /// </summary>
    [SetupParameter("Bool")]
    [DefaultProperty("Value")]
    public sealed class BooleanSetupParameter : SetupParameter
    {
        /// <summary>
        /// Nullable, so an unset parameter can be told apart from an explicit false.
        /// </summary>
        private bool? value;

        /// <summary>
        /// Initializes a new instance of <see cref="BooleanSetupParameter"/>
        /// </summary>
        public BooleanSetupParameter()
            : base("Bool")
        { }

        internal BooleanSetupParameter(bool value)
            : this()
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets or sets the value of the parameter
        /// </summary>
        [Browsable(true)]
        public bool? Value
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
            // Returns null only when neither a configured value nor an old value exists.
            if (!Value.HasValue && oldValue == null)
                return null;

            // An old value takes priority over the configured Value, even when Value is set.
            if (oldValue != null)
                return BrineRia.Common.Utils.ConvertUtils.ParseBoolean(oldValue);

            // An old value was absent here, so the configured Value is returned.
            return this.Value;
        }

        /// <summary>
        /// Gets the parameter type which will be used in the configuration dialog
        /// </summary>
        protected override SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.Bool;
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
