using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents a Date parameter
    /// </summary>
    [DefaultProperty("Value")]
    [SetupParameter("Date")]
    public sealed class DateSetupParameter : SetupParameter
    {
        /// <summary>
        /// Not nullable. When never assigned it holds DateTime.MinValue, and GetValue then returns
        /// that instead of null.
        /// </summary>
        private DateTime value;

        /// <summary>
        /// Initializes a new instance of <see cref="DateSetupParameter"/>
        /// </summary>
        public DateSetupParameter()
            : base("Date")
        { }

        internal DateSetupParameter(DateTime value)
            : this()
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets or sets the value of the parameter
        /// </summary>
        [Browsable(true)]
        public DateTime Value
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
            // The configured value is passed along when the old value has to be parsed from text.
            DateTime d = this.Value;
            
            // An old value takes priority over the configured Value. This method never returns
            // null.
            if (oldValue != null)
            {
                // An old value that is already a DateTime is returned as is, with no round trip
                // through text.
                if (oldValue is DateTime)
                    return oldValue;

                return BrineRia.Common.Utils.ConvertUtils.ParseDate(oldValue.ToString(), d);
            }

            return this.Value;
        }

        /// <summary>
        /// Gets the parameter type which will be used in the configuration dialog
        /// </summary>
        protected override SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.Date;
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
