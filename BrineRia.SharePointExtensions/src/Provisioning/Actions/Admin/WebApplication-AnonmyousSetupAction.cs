/*
 * Turns on anonymous access in the IIS settings of one zone of the context's web application. The
 * zone name is parsed case-insensitively and defaults to Default. If the zone's settings already
 * allow anonymous access, nothing is touched; the result reports whether the flag was set.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;
using System;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("WebApplication-Anonmyous")]
    public sealed class AnonymousWebApplicationSetupAction : SetupAction
    {
        public AnonymousWebApplicationSetupAction()
            : base("WebApplication-Anonmyous")
        {
        }


        [Browsable(true)]
        public string Zone { get; set; }
        
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var webApp = ctx.WebApplication;
                        
            var zone = SPUrlZone.Default;
            if (Zone != null)
            {
                zone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), Zone, true);
            }
            var changed = false;
            // The with-fallback lookup returns settings even for a zone that has none of its own.
            var iis = webApp.GetIisSettingsWithFallback(zone);
            if (!iis.AllowAnonymous)
            {
                try
                {
                    iis.AllowAnonymous = true;
                    changed = true;
                    ctx.Log.Info($"Enabled anonmyous access for zone {zone}");
                }
                catch(Exception ex) 
                {
                    // A failure is only logged. Because changed stays false, the action reports no
                    // change rather than an error.
                    ctx.Log.Error($"Failed to enabled anonmyous access {zone}", ex);
                }

            }

            return SetupActionResult.Create(changed);
        }
    }
}
