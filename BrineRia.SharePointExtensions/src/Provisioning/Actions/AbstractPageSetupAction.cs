using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Basis für Seiten
    /// </summary>
    public abstract class PageSetupAction : CompositeSetupAction
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        internal PageSetupAction()
        {

        }

        /// <summary>
        /// Find or create the matching list item.
        /// </summary>
        /// <param name="ctx">Context</param>
        /// <param name="list">List</param>
        /// <returns>List Item or Null</returns>
        protected abstract SPListItem FindItemOrCreate(SetupContext ctx, SPList list);

        /// <summary>
        /// Ausführung der Aktion
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <returns>Ergebnis</returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            var list = ctx.GetSubobject<SPList>();
            var item = this.FindItemOrCreate(ctx, list);
            // A null item means nothing was found or created. The action then ends as Ignored, so
            // subactions never run without a page.
            if (item == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }
            // Subactions run against the found or created item rather than against the list.
            return this.ExecuteSubactionsForObject(ctx, item);
        }
    }
}
