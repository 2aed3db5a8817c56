/*
 * Makes the supported UI cultures of the context web match a configured list, turning on
 * multilingual UI when needed. The list comes from the Cultures property, or from the server's
 * languages when the property is empty or '*'. Cultures missing from the web are added. Cultures
 * the web supports but the list lacks are removed. The web is saved once, at the end, if anything
 * changed.
 */
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("WebCultures")]
    public sealed class WebCulturesSetupAction : SetupAction
    {
        public WebCulturesSetupAction() : base("WebCultures") {}

        [SetupProperty(true)]
        [Browsable(true)]
        public SetupProperty Cultures { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            return SetupActionResult.Create(UpdateSubweb(ctx, ctx.Web));
        }

        private bool UpdateSubweb(SetupContext ctx, SPWeb web)
        {
            bool changed = false;

            var cultures = ctx.Eval(Cultures);
            IList<CultureInfo> lstCultures;
            if (string.IsNullOrEmpty(cultures) || cultures == "*")
            {
                lstCultures = CultureUtility.GetServerLanguages();
            }
            else
            {
                lstCultures = CultureUtility.GetLanguages(cultures);
            }

            // An empty or unresolved list returns before any change, so this case never removes
            // cultures.
            if (lstCultures == null || lstCultures.Count == 0)
            {
                if (ctx.Log.IsInfoEnabled)
                {
                    ctx.Log.Info($"No cultures defined");
                }
                return false;
            }

            // A single culture equal to the web's own language needs no multilingual UI. For
            // example, only LCID 1033 on a web with Language 1033 returns false and leaves any
            // existing alternate cultures alone.
            if (lstCultures.Count == 1 && lstCultures[0].LCID == web.Language)
            {
                if (ctx.Log.IsInfoEnabled)
                {
                    ctx.Log.Info($"Only Supported Language is web language {web.Language}, not MUI required.");
                }
                return false;
            }

            if (!web.IsMultilingual)
            {
                ctx.Log.Info($"Changed web to support multilanguage UI");
                web.IsMultilingual = true;
                changed = true;
            }

            if (ctx.Log.IsDebugEnabled)
            {
                ctx.Log.Debug($"Checking {lstCultures.Count} cultures: {lstCultures.FormatCollection()}");
            }

            // The list starts as a copy of the web's current cultures. Each configured culture
            // already present is taken out of it, so what remains is exactly the set to remove.
            // Example: the web has de-DE and fr-FR and the config lists de-DE and it-IT, so it-IT
            // is added and fr-FR is removed.
            var list = new List<CultureInfo>(web.SupportedUICultures);
            foreach (var culture in lstCultures)
            {
                if (!list.Contains(culture))
                {
                    ctx.Log.Info($"Add {culture.Name} as supported culture");
                    web.AddSupportedUICulture(culture);                    
                    changed = true;
                }
                else
                {
                    list.Remove(culture);
                }
            }
            if (list.Count > 0)
            {
                foreach (var culture in list)
                {
                    ctx.Log.Info($"Remove {culture.Name} as supported culture");
                    web.RemoveSupportedUICulture(culture);
                    changed = true;
                }
            }

            // The adds, removals and the multilingual switch are all saved by this one web.Update.
            if (changed)
            {
                ctx.Log.Info($"Updating web to supported cultures {web.SupportedUICultures.FormatCollection()}.");
                UnsafeUpdates.Restore(web, () =>
                {
                    web.Update();
                });
            }
            return changed;
        }
    }
}
