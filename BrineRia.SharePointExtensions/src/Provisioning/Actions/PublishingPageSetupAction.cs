using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;


namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Erstellt eine Publishing-Seite mit einem Seitenlayout (unabhängig von der Sprache).
    /// </summary>
    [Provisioning.Engine.SetupAction("PublishingPage")]
    public sealed class PublishingPageSetupAction : CompositePageSetupAction
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        public PublishingPageSetupAction()
            :base("PublishingPage")
        {
        }

        /// <summary>
        /// Seitenlayout
        /// </summary>
        [SetupPropertyAttribute(true)]
        public SetupProperty Layout { get; set; }

        /// <summary>
        /// Erstellt das Item auf Grundlage des verfügbaren Kontext (z.B. ein Aspx in einem Dokumenten-Set).
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <param name="folder">Zielordner</param>
        /// <param name="fileName">Dateiname inkl. Pfad</param>
        /// <param name="name">Dateiname ohne Pfad (Titel)</param>
        /// <returns>Dateiinstanz</returns>
        protected override SPFile CreateItem(SetupContext ctx, SPFolder folder, string fileName, string name)
        {
            SPWeb web = ctx.Web;
            SPFile file = null;
            // file is always null here. A null fileName returns null without creating a page.
            if (file == null && fileName != null)
            {
                string layoutName = ctx.Eval(Layout);

                // All layouts of the site are loaded on every call before the lookup by name.
                List<PublishingUtility.PageLayout> layouts = PublishingUtility.GetPageLayouts(ctx);

                ctx.Log.Debug(string.Format("Lookup pagelayout {0} from {1} layouts in site ...", layoutName, layouts.Count));
                var layout = PublishingUtility.GetPageLayout(layouts, layoutName);

                // An unknown layout is logged as a warning and returns null instead of throwing,
                // so no page is created.
                if (layout == null)
                {
                    ctx.Log.Warn(string.Format("Cannot find pagelayout {0} to create page {1}.", layoutName, fileName));
                    return file;
                }

                ctx.Log.Debug(string.Format("Using pagelayout '{0}' to create page {1}.", layout.Title, fileName));

                file = PublishingUtility.CreatePublishingPage(web, folder, fileName, layout);
            }
            return file;
        }
    }
}
