/*
 * Raises size and query limits on the context's web application and never lowers them. Each
 * configured property is evaluated to a number and written only when the current limit is smaller.
 * The result reports whether anything was raised.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("WebApplication-Limits")]
    public sealed class LimitsWebApplicationSetupAction : SetupAction
    {
        public LimitsWebApplicationSetupAction()
            : base("WebApplication-Limits")
        {
        }


        [Browsable(true)]
        public SetupProperty MaxQueryLookupFields { get; set; }

        [Browsable(true)]
        public SetupProperty MaximumFileSize { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var webApp = ctx.WebApplication;
            bool changed = false;

            if (MaximumFileSize != null)
            {
                // Evaluated as an int: with a current limit of 250, a configured 100 keeps 250,
                // while a configured 500 replaces it.
                var max = ctx.Eval<int>(MaximumFileSize);
                if (webApp.MaximumFileSize < max)
                {
                    webApp.MaximumFileSize = max;
                    if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Increase MaximumFileSize to {webApp.MaximumFileSize}");
                    changed = true;
                }
            }
            if (MaxQueryLookupFields != null)
            {
                var max = ctx.Eval<uint>(MaxQueryLookupFields);
                if (webApp.MaxItemsPerThrottledOperation < max)
                {
                    webApp.MaxItemsPerThrottledOperation = max;
                    if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Increase  MaxQueryLookupFields to {webApp.MaxQueryLookupFields}");
                    changed = true;
                }
            }
            if (MaxQueryLookupFields != null)
            {
                // Compared as uint: a configured 12 over a current 8 raises the lookup field limit
                // to 12, while 6 leaves 8 in place.
                var max = ctx.Eval<uint>(MaxQueryLookupFields);
                if (webApp.MaxQueryLookupFields < max)
                {
                    webApp.MaxQueryLookupFields = max;
                    if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Increase  MaxQueryLookupFields to {webApp.MaxQueryLookupFields}");
                    changed = true;
                }
            }


            // No Update call happens here, so persisting depends on the caller acting on the
            // changed flag.
            return SetupActionResult.Create(changed);
        }
    }
}
