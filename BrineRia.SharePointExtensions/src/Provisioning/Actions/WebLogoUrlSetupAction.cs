/*
 * Sets the web's site logo URL from an evaluated setup property. The value is written, and the web
 * saved, only when it differs from the current logo URL. A change returns Succeeded with a message
 * naming the URL; an unchanged URL returns Skipped with a null message.
 */
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("WebLogo")]
    public sealed class WebLogoSetupAction : SetupAction
    {
        #region Constructors

        public WebLogoSetupAction()
            : base("WebLogo")
        {
        }

        #endregion Constructors

        private SetupProperty logoUrl;

        [Browsable(true)]
        public SetupProperty Url
        {
            get { return logoUrl; }
            set { logoUrl = value; }
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var web = ctx.Web;
            string url = ctx.Eval(Url);

            bool applied = false;
            string message = null;

            // Case is ignored, so "/Logo.PNG" against "/logo.png" is treated as already applied. A
            // null URL against a set logo counts as a change and clears it.
            applied = (string.Compare(url, web.SiteLogoUrl, ignoreCase: true) != 0);

            if (applied)
            {
                web.SiteLogoUrl = url;

                UnsafeUpdates.Restore(web, () => web.Update());

                message = string.Format("Web Logo URL {0} applied", url);
            }

            SetupResultLevel resultLevel = SetupResultLevel.Skipped;
            if (applied)
            {
                resultLevel = SetupResultLevel.Succeeded;
            }

            return SetupActionResult.Create(resultLevel, message);
        }
    }
}
