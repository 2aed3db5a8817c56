/*
 * Links an existing site column to the content type held in the setup context, and keeps that
 * link's required, hidden and display-name settings matching this action. The field-composite base
 * drives the work through hooks. GetFields gives it the content type's field collection.
 * BeforeAddField finds the column to link. AfterCreateField and AfterUpdateField both go to
 * ProcessAddField, which creates or reconciles the link. BeforeRemoveField deletes the link. Each
 * hook reads the content type from the context again through GetSubobject, so every hook works on
 * whatever content type the context currently holds.
 */
using System;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {

    /// <summary>
    /// Set display properties of an existing site column in a content type.
    /// </summary>
    [SetupAction("ContentType-Field")]
    public sealed class ContentTypeFieldSetupAction : FieldCompositeSetupAction {

        public ContentTypeFieldSetupAction()
            : base("ContentType-Field") {
        }

        /// <summary>
        /// Evaluated with ctx.Eval only when the link is created or updated; when null, the link's
        /// display name is left as it is.
        /// </summary>
        public SetupProperty DisplayName { get; set; }

        protected override SPFieldCollection GetFields(SetupContext ctx) {
            var ct = ctx.GetSubobject<SPContentType>();
            return ct.Fields;
        }

        protected override bool BeforeAddField(SetupContext ctx, out SPField field) {
            var ct = ctx.GetSubobject<SPContentType>();
            // A content type that belongs to a list looks the column up among that list's fields.
            // A site content type uses the web's available fields, which also include columns from
            // parent webs.
            if (ct.ParentList != null) {
                field = this.TryGetField(ctx, ct.ParentList.Fields);
            } else {
                field = this.TryGetField(ctx, ctx.Web.AvailableFields);
            }
            // Always returns false; the column that was found is handed back only through the out
            // parameter.
            return false;
        }

        protected override bool AfterCreateField(SetupContext ctx, SPField field) {
            // Create and update both go through the same reconciliation, so the link ends up
            // matching this action however the base handled the column.
            return this.ProcessAddField(ctx, field);
        }

        protected override bool AfterUpdateField(SetupContext ctx, SPField field) {
            return this.ProcessAddField(ctx, field);
        }

        /// <summary>
        /// Returns true when a link was added or an existing link's settings changed, and false
        /// when the existing link already matched every configured property.
        /// </summary>
        private bool ProcessAddField(SetupContext ctx, SPField field) {
            var ct = ctx.GetSubobject<SPContentType>();
            var web = ctx.Web;
            var fieldLink = ct.FieldLinks[field.Id];
            if (fieldLink == null) {
                // Create new reference.
                fieldLink = new SPFieldLink(field);
                // The settings are applied before Add, so the link is stored with them in a single
                // step.
                if (this.Mandatory != null) {
                    fieldLink.Required = this.Mandatory.Value;
                }
                if (this.Hidden != null) {
                    fieldLink.Hidden = this.Hidden.Value;
                }
                if (this.DisplayName != null) {
                    var displayName = ctx.Eval(this.DisplayName);
                    fieldLink.DisplayName = displayName;
                }

                ct.FieldLinks.Add(fieldLink);
                if (ctx.Log.IsInfoEnabled) {
                    ctx.Log.Info(String.Format("Added field reference [{0}] to the content type {1} [{2}] in web {3}.", field.InternalName, ct.Name, ct.Id, web.Url));
                }
                // A new link always counts as a change, even if none of the optional properties is
                // set.
                return true;
            } else {
                // Update current references.
                bool changed = false;
                // A null Mandatory leaves the link's Required flag untouched; otherwise the flag
                // is written only when it differs.
                if (this.Mandatory != null && fieldLink.Required != this.Mandatory) {
                    fieldLink.Required = this.Mandatory.Value;
                    changed = true;
                }
                if (this.DisplayName != null) {
                    var displayName = ctx.Eval(this.DisplayName);
                    if (fieldLink.DisplayName != displayName) {
                        fieldLink.DisplayName = displayName;
                        changed = true;
                    }
                }
                if (this.Hidden != null) {
                    var hidden = this.Hidden.Value;
                    if (fieldLink.Hidden != hidden) {
                        fieldLink.Hidden = hidden;
                        changed = true;
                    }
                }

                // This message is logged whether or not anything changed.
                if (ctx.Log.IsInfoEnabled) {
                    ctx.Log.Info(String.Format("Updated field reference [{0}] to the content type [{1}] in the web [{2}].", field.InternalName, ct.Name, web.Url));
                }
                return changed;
            }
        }

        /// <summary>
        /// Reports through changed whether a link existed and was deleted, and always returns
        /// false.
        /// </summary>
        protected override bool BeforeRemoveField(SetupContext ctx, SPField field, out bool changed) {
            var web = ctx.Web;
            var ct = ctx.GetSubobject<SPContentType>();
            SPFieldLink fieldLink = ct.FieldLinks[field.Id];
            if (fieldLink == null) {
                changed = false;
            } else {
                // Only the reference is removed from the content type; the column itself stays in
                // its collection.
                ct.FieldLinks.Delete(field.Id);
                changed = true;

                if (ctx.Log.IsInfoEnabled) {
                    ctx.Log.Info(String.Format("Deleted field reference [{0}] from the content type [{1}] in the web [{2}].", field.InternalName, ct.Name, web.Url));
                }
            }
            return false;
        }
    }
}
