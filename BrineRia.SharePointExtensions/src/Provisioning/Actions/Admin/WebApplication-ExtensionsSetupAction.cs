/*
 * Edits the web application's list of blocked file extensions. Entries from Allowed are removed
 * from the list and entries from Blocked are added, each only when needed, and the result reports
 * whether any entry moved. Allowed is processed first, so an extension named in both ends up
 * blocked.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("WebApplication-Extensions")]
    public sealed class BlockedFileExtensionsWebApplicationSetupAction : SetupAction
    {
        public BlockedFileExtensionsWebApplicationSetupAction()
            : base("WebApplication-Extensions")
        {
        }


        [Browsable(true)]
        public SetupProperty Allowed { get; set; }

        [Browsable(true)]
        public SetupProperty Blocked { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var webApp = ctx.WebApplication;
            bool changed = false;

            if (Allowed != null)
            {
                // The property is expanded to a collection of strings, and each entry is passed
                // as-is to Contains and Remove.
                var files = SetupProperty.GetValueAsStringCollection(Allowed, ctx);
                foreach (var f in files)
                {
                    if (webApp.BlockedFileExtensions.Contains(f))
                    {
                        webApp.BlockedFileExtensions.Remove(f);
                        if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Allow filetype {f}");
                        changed = true;
                    }
                }
            }
            if (Blocked != null)
            {
                var files = SetupProperty.GetValueAsStringCollection(Blocked, ctx);
                foreach (var f in files)
                {
                    // Checking first keeps the list free of duplicates when the action runs again.
                    if (!webApp.BlockedFileExtensions.Contains(f))
                    {
                        webApp.BlockedFileExtensions.Add(f);
                        if (ctx.Log.IsInfoEnabled) ctx.Log.Info($"Blocked filetype {f}");
                        changed = true;
                    }
                }
            }


            return SetupActionResult.Create(changed);
        }
    }
}
