/*
 * Sets the regional locale of the context web from the Locale property and saves the web. Any
 * value that resolves counts as a change and triggers a save, even when it equals the current
 * locale. An empty or unresolved value leaves the web untouched and reports no change.
 */
using System.ComponentModel;
using System.Management.Automation;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System.Globalization;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("WebLocale")]
    public sealed class WebLocaleSetupAction : SetupAction
    {
        public WebLocaleSetupAction() : base("WebLocale") {}

        [SetupProperty(true)]
        [Browsable(true)]
        public SetupProperty Locale { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            return SetupActionResult.Create(UpdateSubweb(ctx, ctx.Web));
        }

        private bool UpdateSubweb(SetupContext ctx, SPWeb web)
        {
            bool changed = false;
            string strLocale = ctx.Eval(Locale);
            CultureInfo locale = null;
            if (!string.IsNullOrEmpty(strLocale))
            {
                locale = CultureUtility.GetLanguage(strLocale);
            }

            // A null result from GetLanguage skips both the assignment and the save.
            if (locale != null)
            {
                web.Locale = locale;
                changed = true;
            }

            if (changed)
            {
                ctx.Log.Info($"Updating web to locale {locale.DisplayName}.");
                UnsafeUpdates.Restore(web, () =>
                {
                    web.Update();
                });
            }
            return changed;
        }
    }
}
