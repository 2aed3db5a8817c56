using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Check if a certain property of the SharePoint farm has a specific value.
    /// </summary>
    [SetupCondition("FarmPropertyEquals")]
    public sealed class FarmPropertyCondition : BaseCondition
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(FarmPropertyCondition));

        SetupProperty property;
        SetupProperty propertyValue;
        bool ignoreCase;

        public FarmPropertyCondition()
            : base("FarmPropertyEquals")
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
            // The `as string` cast means a missing key and a non-string value both read as null.
            var value = SPFarm.Local.Properties[propName] as string;

            // When no Value is configured, the check passes only if the property is missing or is
            // not a string.
            if (Value == null)
            {
                result = value == null;
            }
            else
            {
                // The comparison is always ordinal. IgnoreCase only switches to OrdinalIgnoreCase,
                // so the culture has no effect. If Value evaluates to null, the check passes only
                // when the property is null too.
                var compare = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                var val = ctx.Eval(Value);
                result = String.Equals(value, val, compare);
            }

            return result;
        }
    }
}
