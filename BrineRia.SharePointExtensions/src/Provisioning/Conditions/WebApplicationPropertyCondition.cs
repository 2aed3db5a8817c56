using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Check if a certain property of the SharePoint web application has a specific value.
    /// </summary>
    [SetupCondition("WebApplicationPropertyEquals")]
    public sealed class WebApplicationPropertyCondition : BaseCondition
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(WebApplicationPropertyCondition));

        SetupProperty property;
        SetupProperty propertyValue;
        bool ignoreCase;

        public WebApplicationPropertyCondition()
            : base("WebApplicationPropertyEquals")
        {
        }
        /// <summary>
        /// The name of the property
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public SetupProperty Property
        {
            get { return property; }
            set { property = value; }
        }

        /// <summary>
        /// The value of the property, either 'null' or 'empty' string
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public SetupProperty Value 
        {
            get { return propertyValue; }
            set { propertyValue = value; }
        }

        /// <summary>
        /// Compare the value of the property with no case comparison.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public bool IgnoreCase
        {
            get { return ignoreCase; }
            set { ignoreCase = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            bool result = false;

            var propName = ctx.Eval(Property);
            // Reads from the web application of the current site, not from the farm. The `as
            // string` cast turns both a missing key and a non-string value into null.
            var value = ctx.Site.WebApplication.Properties[propName] as string;

            // With no Value configured, the check passes only when the value is null. The log line
            // says "empty", but an empty string does not pass.
            if (Value == null)
            {
                result = value == null;
                ctx.Log.Debug(string.Format("WebApplicationProperty {0} empty? {1}", propName, result));
            }
            else
            {
                // The comparison is always ordinal. IgnoreCase only switches to OrdinalIgnoreCase.
                // A null evaluated Value matches only a null property.
                var compare = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                var val = ctx.Eval(Value);
                result = string.Equals(value, val, compare);
                ctx.Log.Debug(string.Format("WebApplicationProperty {0}={1}? {2}", propName, val, result));
            }

            return result;
        }
    }
}
