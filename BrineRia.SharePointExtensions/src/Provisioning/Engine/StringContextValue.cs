/*
 * Holds an original string and an optional replacement for a context value. It reports the
 * effective value and whether the replacement really differs from the original.
 */
using System;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    internal sealed class StringContextValue : IContextValue
    {
        private string newValue;
        /// <summary>
        /// Set by the NewValue setter and never cleared, even if the value is set back to the
        /// original.
        /// </summary>
        private bool isChanged;

        public StringContextValue(string oldValue)
        {
            this.OldValue = oldValue;
        }

        public string OldValue { get; set; }

        public string NewValue 
        {
            get { return newValue; }
            set 
            {
                newValue = value;
                isChanged = true;
            }
        }

        public object GetValue()
        {
            // A NewValue of null falls back to OldValue, so assigning null cannot clear the value
            // through GetValue.
            return NewValue != null ? NewValue : OldValue;
        }

        public bool HasChanges()
        {
            // Both conditions must hold. With OldValue "a", setting NewValue to "a" gives false,
            // setting it to "b" gives true, and never setting it gives false.
            return isChanged && !string.Equals(OldValue, NewValue);
        }
    }
}
