/*
 * Ensures a field in the SharePoint list held in the setup context. It gives the field-composite
 * base the list's field collection and adds extra add-field options from four nullable flags.
 */
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Ensure a field in a SharePoint list.
    /// </summary>
    [SetupAction("ListField")]
    [SetupAction("List-Field")]
    public sealed class ListFieldSetupAction : FieldCompositeSetupAction {

        public ListFieldSetupAction()
            : base("List-Field") {
        }

        /// <summary>
        /// Each of these four flags adds its option only when explicitly true; null and false both
        /// leave the base options unchanged.
        /// </summary>
        public bool? AddToDefaultView { get; set; }

        public bool? AddToAllContentTypes { get; set; }

        public bool? AddToDefaultContentType { get; set; }

        public bool? AddToNoContentType { get; set; }

        protected override SPFieldCollection GetFields(SetupContext ctx) {
            var list = ctx.GetSubobject<SPList>();
            return list.Fields;
        }

        protected override bool AfterCreateField(SetupContext ctx, SPField field) {
            // Defers entirely to the base behaviour.
            return base.AfterCreateField(ctx, field);
        }

        protected override SPAddFieldOptions GetFieldOptions(SetupContext ctx) {
            // Starts from the base options and only adds to them, so nothing the base sets is ever
            // cleared here.
            var options = base.GetFieldOptions(ctx);
            // Example: AddToDefaultView = true and AddToAllContentTypes = true give the base
            // options with AddFieldToDefaultView and AddToAllContentTypes added.
            if (this.AddToDefaultView == true) options |= SPAddFieldOptions.AddFieldToDefaultView;
            if (this.AddToAllContentTypes == true) options |= SPAddFieldOptions.AddToAllContentTypes;
            if (this.AddToDefaultContentType == true) options |= SPAddFieldOptions.AddToDefaultContentType;
            if (this.AddToNoContentType == true) options |= SPAddFieldOptions.AddToNoContentType;
            return options;
        }

    }
}
