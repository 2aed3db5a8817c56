/*
 * Groups page actions: it does no work of its own and hands the context to its nested actions.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Konfiguration der Seiten (Pages)
    /// </summary>
    [Provisioning.Engine.SetupAction("Pages")]
    public sealed class PagesSetupAction : CompositeSetupAction
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        public PagesSetupAction()
        {
        }

        /// <summary>
        /// Ausführung
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <returns></returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // Nested actions run with the unchanged context, and the result comes entirely from
            // ExecuteSubactions.
            return this.ExecuteSubactions(ctx);
        }
    }
}
