/*
 * Setup action registered as "Enable-DocumentParsers". It takes the file extensions that the
 * inherited helper reads from the context and enables document parsers for them under the
 * inherited ProgId.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("Enable-DocumentParsers")]
    public sealed class EnableDocumentParsersSetupAction : DocumentParsersSetupAction
    {
        public EnableDocumentParsersSetupAction()
            : base("Enable-DocumentParsers")
        {
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var extensions = GetExtensions(ctx);
            EnableDocumentParsers(ctx.Log, extensions, this.ProgId, Guid.Empty);
            // The result is a fixed NoChange level, independent of what the parser call did.
            return SetupActionResult.Create(SetupResultLevel.NoChange);

        }
    }
}
