/*
 * Brings a content type's description, group and hidden, sealed and read-only flags in line with
 * the configured values. Each property that is null is left alone, and a property that already
 * matches is not rewritten. If anything changed, the content type is saved once. By default the
 * save pushes to derived content types only for site content types, unless PushChanges overrides
 * that.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Setup general settings of a content type.
    /// </summary>
    [SetupAction("ContentType-Settings")]
    public sealed class ContentTypeSettingsSetupAction : SetupAction {

        public ContentTypeSettingsSetupAction()
            : base("ContentType-Settings") {
        }

        /// <summary>
        /// Description and Group are evaluated with ctx.Eval before they are compared.
        /// </summary>
        public SetupProperty Description { get; set; }

        public SetupProperty Group { get; set; }

        /// <summary>
        /// The nullable flags let a null value mean "do not touch", separate from an explicit
        /// false.
        /// </summary>
        public bool? Hidden { get; set; }

        public bool? Sealed { get; set; }

        public bool? ReadOnly { get; set; }

        public bool? PushChanges { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx) {
            var ct = ctx.GetSubobject<SPContentType>();
            var changed = false;
            if (this.Description != null) {
                var description = ctx.Eval(this.Description);
                if (ct.Description != description) {
                    ct.Description = description;
                    changed = true;
                }
            }
            if (this.Group != null) {
                var group = ctx.Eval(this.Group);
                if (ct.Group != group) {
                    ct.Group = group;
                    changed = true;
                }
            }
            if (this.Hidden != null) {
                var hidden = this.Hidden.Value;
                if (ct.Hidden != hidden) {
                    ct.Hidden = hidden;
                    changed = true;
                }
            }
            if (this.Sealed != null) {
                // Named _sealed because sealed is a C# keyword.
                var _sealed = this.Sealed.Value;
                if (ct.Sealed != _sealed) {
                    ct.Sealed = _sealed;
                    changed = true;
                }
            }
            if (this.ReadOnly != null) {
                var readOnly = this.ReadOnly.Value;
                if (ct.ReadOnly != readOnly) {
                    ct.ReadOnly = readOnly;
                    changed = true;
                }
            }
            // A single Update after all the comparisons means one save per run, and no save at all
            // when nothing differs.
            if (changed) {
                var list = ct.ParentList;
                // Example: for a list content type with PushChanges unset, pushChanges is false;
                // for a site content type it is true.
                var pushChanges = (list == null);
                if (this.PushChanges != null) pushChanges = this.PushChanges.Value;
                ct.Update(pushChanges);
            }
            return SetupActionResult.Create(changed ? SetupResultLevel.Created : SetupResultLevel.Ignored);
        }

    }

}
