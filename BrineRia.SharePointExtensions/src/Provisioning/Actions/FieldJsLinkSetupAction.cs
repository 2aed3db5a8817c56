/*
 * Sets the JSLink of the field taken from the context to the evaluated Url, clears it when no Url
 * is configured, and reports whether the value differed.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Configuration of custom field JSLink.
    /// </summary>
    [SetupAction("Field-JSLink")]
    public sealed class FieldJsLinkSetupAction : SetupAction
    {


        /// <summary>
        /// Konstruktor
        /// </summary>
        public FieldJsLinkSetupAction()
        {
        }

        /// <summary>
        /// Url des JsLink
        /// </summary>
        public SetupProperty Url { get; set; }

        /// <summary>
        /// Ausführungslogik des SetupAction
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <returns>Ergebnis</returns>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            Microsoft.SharePoint.SPField field = ctx.GetSubobject<SPField>();
            // Stays null when Url is unset, so a field that already has a JSLink gets it removed
            // on the next run.
            string jsLink = null;
            bool changed = false;
            if (Url != null)
            {
                jsLink = SetupProperty.GetValue<string>(Url, ctx);
            }
            // Plain ordinal string comparison: a value differing only in letter case counts as a
            // change and is written.
            changed = field.JSLink != jsLink;
            if (changed)
            {
                field.JSLink = jsLink;
            }
            return SetupActionResult.Create(changed);
        }
    }
}
