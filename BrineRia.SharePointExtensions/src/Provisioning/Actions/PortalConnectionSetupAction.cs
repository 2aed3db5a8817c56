/*
 * Sets or clears the portal connection of the context site collection, that is its PortalUrl and
 * PortalName. The result reports whether either value changed.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("PortalConnection")]
    public sealed class PortalConnectionSetupAction : SetupAction
    {
        public PortalConnectionSetupAction() : base("PortalConnection") {}

        [Browsable(true)]
        public SetupProperty Url { get; set; }

        [Browsable(true)]
        public SetupProperty Name { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var site = ctx.Site;
            bool changed = false;
            // When neither property is set, the connection is cleared by nulling PortalUrl.
            // PortalName is left unchanged.
            if (Url == null && Name == null)
            {
                if (site.PortalUrl != null)
                {
                    site.PortalUrl = null;
                    changed = true;
                }
            }
            else
            {
                // Each value falls back to the site's current value when its property is missing,
                // so setting only Name keeps the URL. Empty results are never written, so this
                // branch cannot clear a value.
                var url = ctx.Eval<string>(Url, site.PortalUrl);
                if (!string.IsNullOrEmpty(url) && site.PortalUrl != url)
                {
                    site.PortalUrl = url;
                    changed = true;
                }
                var name = ctx.Eval<string>(Name, site.PortalName);
                if (!string.IsNullOrEmpty(name) && site.PortalName != name)
                {
                    site.PortalName = name;
                    changed = true;
                }
            }
            return SetupActionResult.Create(changed);
        }
    }
}
