/*
 * Configures a multi-line text field. It turns rich text on or off, maps a Mode word to a rich
 * text mode, and sets unlimited length, style isolation and append-only from conditions. Each
 * property is written only when it differs, the result reports whether any was written, and the
 * action calls no Update.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System.IO;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Field-Richtext")]
    public sealed class FieldRichtextSetupAction : SetupAction
    {

        public FieldRichtextSetupAction()
            : base("Field-Richtext")
        {

        }

        [Browsable(true)]
        public SetupProperty Lines { get; set; }


        [Browsable(true)]
        public bool? Enabled { get; set; }

        [Browsable(true)]
        public string Mode { get; set; }

        [Browsable(true)]
        public Conditions.ICondition IsolateStyles { get; set; }
        
        [Browsable(true)]
        public Conditions.ICondition UnlimitedLength { get; set; }

        [Browsable(true)]
        public Conditions.ICondition AppendOnly { get; set; }


        /// <summary>
        /// Skips the action unless the current subobject is a multi-line text field, so the cast in
        /// Execute cannot fail.
        /// </summary>
        protected override bool IsRequired(SetupContext ctx)
        {
            SPField field = ctx.GetSubobject<SPField>();
            if (field == null || !(field is SPFieldMultiLineText))
            {
                return false;
            }
            return base.IsRequired(ctx);
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPField field = ctx.GetSubobject<SPField>();

            SPFieldMultiLineText textField = (SPFieldMultiLineText)field;

            bool changed = false;

            // With Enabled unset, rich text is switched on exactly when a Mode is given. Setting
            // Enabled to false turns it off even if Mode is set, and Mode is then ignored.
            bool enabled = Enabled ?? (Mode != null);

            if (textField.RichText != enabled)
            {
                textField.RichText = enabled;
                changed = true;
            }

            if (enabled && Mode != null)
            {
                // https://msdn.microsoft.com/en-us/library/microsoft.sharepoint.spfieldmultilinetext.richtextmode.aspx
                bool? restricted = null;
                SPRichTextMode mode = SPRichTextMode.Compatible;
                // Mode is matched case-insensitively through ToUpper; for example, "html" falls to
                // the default case and gives Compatible. Only RESTRICTED touches RestrictedMode,
                // so other modes leave its current value as it is.
                switch (Mode.ToUpper())
                {
                    case "FULL":
                    case "FULLHTML":
                        mode = SPRichTextMode.FullHtml;
                        break;

                    case "XML":
                    case "HTMLASXML":
                        mode = SPRichTextMode.HtmlAsXml;
                        break;

                    case "THEME":
                        mode = SPRichTextMode.ThemeHtml;
                        break;

                    case "RESTRICTED":
                        mode = SPRichTextMode.Compatible;
                        restricted = true;
                        break;

                    default:
                        mode = SPRichTextMode.Compatible;
                        break;
                }
                // The mode is compared before it is written, so a field that already matches
                // counts as unchanged.
                if (textField.RichTextMode != mode)
                {
                    textField.RichTextMode = mode;
                    changed = true;
                }
                if (restricted.HasValue && textField.RestrictedMode != restricted.Value)
                {
                    textField.RestrictedMode = restricted.Value;
                    changed = true;
                }

            }

            // Each condition below is skipped when null. When set, ctx.Check decides the wanted
            // flag, and the flag is written only if it differs.
            if (UnlimitedLength != null)
            {
                bool unlimited = ctx.Check(UnlimitedLength);

                if (textField.UnlimitedLengthInDocumentLibrary != unlimited)
                {
                    textField.UnlimitedLengthInDocumentLibrary = unlimited;
                    changed = true;
                }

            }

            if (IsolateStyles != null)
            {
                bool isolate = ctx.Check(IsolateStyles);

                if (textField.IsolateStyles != isolate)
                {
                    textField.IsolateStyles = isolate;
                    changed = true;
                }

            }

            if (AppendOnly != null)
            {
                bool appendOnly = ctx.Check(AppendOnly);

                if (textField.AppendOnly != appendOnly)
                {
                    textField.AppendOnly = appendOnly;
                    changed = true;
                }
            }

            // Create(bool) reports a change only when at least one property was written above.
            return SetupActionResult.Create(changed);
        }

    }
}
