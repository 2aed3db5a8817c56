/*
 * Sets the display, edit and new form template names on the content type in the setup context. It
 * writes only the templates that are configured and differ from the current value, and reports
 * Created if at least one was written, otherwise Ignored.
 */
using System;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Setup the custom template of form pages for a content type.
    /// </summary>
    [SetupAction("ContentType-Forms")]
    public sealed class ContentTypeFormsSetupAction : SetupAction {

        public ContentTypeFormsSetupAction()
            : base("ContentType-Forms") {
        }

        /// <summary>
        /// Applies one template name to all three form types.
        /// </summary>
        internal ContentTypeFormsSetupAction(string generalTemplate) {
            this.DisplayTemplate = generalTemplate;
            this.NewTemplate = generalTemplate;
            this.EditTemplate = generalTemplate;
        }

        public String DisplayTemplate { get; set; }

        public String NewTemplate { get; set; }

        public String EditTemplate { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx) {
            var ct = ctx.GetSubobject<SPContentType>();
            bool changed = false;
            // A null template leaves that form's current template untouched. Equal values are
            // skipped, so a run that repeats the same settings reports Ignored.
            if (this.DisplayTemplate != null && ct.DisplayFormTemplateName != this.DisplayTemplate) {
                ct.DisplayFormTemplateName = this.DisplayTemplate;
                changed = true;
            }
            if (this.EditTemplate != null && ct.EditFormTemplateName != this.EditTemplate) {
                ct.EditFormTemplateName = this.EditTemplate;
                changed = true;
            }
            if (this.NewTemplate != null && ct.NewFormTemplateName != this.NewTemplate) {
                ct.NewFormTemplateName = this.NewTemplate;
                changed = true;
            }
            return SetupActionResult.Create(changed ? SetupResultLevel.Created : SetupResultLevel.Ignored);
        }

    }

}
