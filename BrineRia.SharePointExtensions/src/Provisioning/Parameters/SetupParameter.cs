/*
 * Base class for parameters declared in a setup definition. It holds descriptive metadata plus two
 * optional conditions, Enabled and Required. GetConfiguration evaluates those conditions against a
 * SetupContext and builds a SetupConfigurationParameter carrying the type, the choices and a
 * default value. Subclasses supply that value through GetValue, which serves two purposes: with a
 * null oldValue it produces the default, and with a supplied value it converts that value. The
 * explicit ISetupParameter members only forward to the protected virtual methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    #region SetupParameter

    /// <summary>
    /// The base type for custom parameters
    /// </summary>
    public abstract class SetupParameter : ISetupParameter
    {
        private string name;
        private string category;
        private string description;
        private string onError;
        private ICondition isRequired;
        private ICondition enabled;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        protected SetupParameter(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Gets the parameter name.
        /// </summary>
        [Browsable(true)]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Gets or sets a category for this parameter.
        /// </summary>
        [Browsable(true)]
        public string Category
        {
            get { return this.category; }
            set { this.category = value; }
        }

        /// <summary>
        /// Gets or sets a description for this parameter.
        /// </summary>
        [Browsable(true)]
        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        /// <summary>
        /// Gets or sets a policy to evaluate when errors ocours.
        /// </summary>
        [Browsable(true)]
        public string OnError
        {
            get { return this.onError; }
            set { this.onError = value; }
        }

        /// <summary>
        /// Gets or sets a condition to evaluate when is required the parameters.
        /// </summary>
        [Browsable(true)]
        public ICondition Required
        {
            get { return this.isRequired; }
            set { this.isRequired = value; }
        }

        /// <summary>
        /// Gets or sets a condition to evaluate when is enabled the parameters.
        /// </summary>
        [Browsable(true)]
        public ICondition Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }

        internal SetupConfigurationParameter GetConfiguration(SetupContext ctx)
        {
            SetupConfigurationParameter result = null;

            // A disabled parameter yields null instead of a configuration entry, so callers must
            // skip null results.
            if (!IsEnabled(ctx))
            {
                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(string.Format(
                        "Parameter {0} not available condition.",
                        Name));
                }
                return null;
            }

            // The type, the required flag and the choices are evaluated before the value, so they
            // are set even when the value fails below.
            result = new SetupConfigurationParameter(this.Name);
            result.Type = GetParameterType();
            result.IsRequired = IsRequired(ctx);
            result.Choices = GetChoices(ctx);

            // A failing default value is logged as a warning and leaves Value unset, so one broken
            // default does not hide the parameter or abort the configuration.
            try
            {
                result.Value = GetValue(ctx, null);
            }
            catch (Exception ex)
            {
                ctx.Log.Warn("Failed to get value.", ex);
            }

            return result;
        }
        /// <summary>
        /// oldValue is null when a default is wanted, and holds the supplied value when it must be
        /// converted.
        /// </summary>
        protected abstract object GetValue(SetupContext context, object oldValue);

        protected virtual string GetKey()
        {
            return Name;
        }

        protected virtual bool IsEnabled(SetupContext ctx)
        {
            return ConditionUtility.Check(Enabled, ctx, true);
        }

        protected virtual bool IsRequired(SetupContext ctx)
        {
            return ConditionUtility.Check(Required, ctx);
        }

        protected virtual SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.Text;
        }

        protected virtual IList<SetupConfigurationParameterItem> GetChoices(SetupContext ctx)
        {
            return null;
        }

        #region ISetupParameter Members
        string ISetupParameter.GetKey()
        {
            return GetKey();
        }

        SetupConfigurationType ISetupParameter.GetParameterType()
        {
            return GetParameterType();
        }

        /// <summary>
        /// Conversion and default lookup share GetValue; they differ only in passing the supplied
        /// value instead of null as oldValue.
        /// </summary>
        object ISetupParameter.ConvertValue(SetupContext ctx, object val)
        {
            return GetValue(ctx, val);
        }

        object ISetupParameter.GetDefaultValue(SetupContext ctx)
        {
            return this.GetValue(ctx, null);
        }
        #endregion
    }
    #endregion
}
