/*
 * Decides whether a named entry in the setup context matches a configured string, as the "Context"
 * setup condition. Check looks up Key in the context and compares the value it finds with Value,
 * treating a sequence of strings as a set of candidates and any other object by its ToString text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("Context")]
    public sealed class ContextItemCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ContextItemCondition));

        private string key;
        private string propertyValue;
        private bool ignoreCase;

        public ContextItemCondition()
            : base("Context")
        {
        }

        [Browsable(true)]
        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        [Browsable(true)]
        public string Value
        {
            get { return propertyValue; }
            set { propertyValue = value; }
        }

        [Browsable(true)]
        public bool IgnoreCase
        {
            get { return ignoreCase; }
            set { ignoreCase = value; }
        }

        /// <summary>
        /// A null Value means "entry present", so any non-null context value matches. A null
        /// context value matches only an empty Value. Otherwise, with Key holding
        /// {"Admin","Editor"} and Value "editor", the sequence branch matches only when IgnoreCase
        /// is true; with a single int 5, ToString gives "5", which matches Value "5".
        /// </summary>
        public override bool Check(SetupContext ctx)
        {
            bool match = false;

            object ctxVal = ctx[this.Key];

            if (Value == null)
            {
                match = ctxVal != null;
            }
            else if (ctxVal == null)
            {
                match = string.IsNullOrEmpty(Value);
            }
            else
            {
                // A string sequence matches when any one element equals Value, and the loop stops
                // at the first hit.
                if (ctxVal is IEnumerable<string>)
                {
                    StringComparison cmpType = (this.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                    foreach (string str in (IEnumerable<string>) ctxVal)
                    {
                        if (string.Equals(str, Value, cmpType))
                        {
                            match = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Both branches pick ordinal comparison, so culture never affects the match.
                    StringComparison cmpType = (this.IgnoreCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                    match = string.Equals(ctxVal.ToString(), Value, cmpType);
                }
            }

            return match;
        }
    }
}
