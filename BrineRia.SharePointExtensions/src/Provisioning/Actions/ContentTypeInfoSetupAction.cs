/*
 * Updates the content type's title and description. CultureUtilityEx.UseWebCulture decides, from
 * the Cultures string, which of two paths is taken: plain values written under the web's culture,
 * or localized resource values written for a list of languages. If anything changed, the content
 * type is saved once with Update. By default, a site content type pushes the change to derived
 * content types and a list content type does not; PushChanges, when set, overrides that default.
 */
using System;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Setup general settings of a content type.
    /// </summary>
    [SetupAction("ContentType-Info")]
    public sealed class ContentTypeInfoSetupAction : SetupAction {

        public ContentTypeInfoSetupAction()
            : base("ContentType-Info") {
        }

        /// <summary>
        /// Passed to CultureUtilityEx to choose the path and, on the resource path, the languages
        /// to write.
        /// </summary>
        public String Cultures { get; set; }

        public SetupProperty Title { get; set; }

        public SetupProperty Description { get; set; }

        public bool? PushChanges { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx) {
            var ct = ctx.GetSubobject<SPContentType>();
            var changed = false;
            if (CultureUtilityEx.UseWebCulture(this.Cultures)) {
                // The assignments run inside the delegate under the web's culture; the captured
                // changed flag carries the outcome out of the delegate.
                CultureUtilityEx.RunWithWebCulture(ctx, () => {
                    if (this.Title != null) {
                        var name = ctx.Eval(this.Title);
                        if (ct.Name != name) {
                            ct.Name = name;
                            changed = true;
                        }
                    }
                    if (this.Description != null) {
                        var description = ctx.Eval(this.Description);
                        if (ct.Description != description) {
                            ct.Description = description;
                            changed = true;
                        }
                    }
                });
            } else {
                // Used only on the resource path. Title and Description are written into the
                // content type's name and description resources for each of these languages.
                var languages = CultureUtilityEx.GetLanguagesOrSupported(ctx.Web, this.Cultures, true);
                if (this.Title != null) {
                    // The |= means a change in either resource is enough to mark the whole action
                    // as changed.
                    changed |= CultureUtilityEx.UpdateUserResource(ctx, this.Title, ct.NameResource, languages);
                }
                if (this.Description != null) {
                    changed |= CultureUtilityEx.UpdateUserResource(ctx, this.Description, ct.DescriptionResource, languages);
                }
            }
            if (changed) {
                var list = ct.ParentList;
                // Example: for a list content type with PushChanges unset, pushChanges is false;
                // for a site content type it is true; PushChanges set to false gives false in both
                // cases.
                var pushChanges = (list == null);
                if (this.PushChanges != null) pushChanges = this.PushChanges.Value;
                ct.Update(pushChanges);
            }
            return SetupActionResult.Create(changed ? SetupResultLevel.Created : SetupResultLevel.Ignored);
        }

    }

}
