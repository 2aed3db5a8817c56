/*
 * Runs the sub-actions once for each language installed on the server. Each language runs in its
 * own context built from the caller's context, which holds the language's LCID under ContextKey
 * when ContextKey is set. Results are combined across languages.
 */
using System;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Loop the sub actions for each language supported by the site.
    /// </summary>
    [SetupAction("LoopLanguage")]
    [SetupAction("ForeachLanguage")]
    public sealed class ForeachLanguageLoopSetupAction : CompositeSetupAction {

        public ForeachLanguageLoopSetupAction()
            : base("ForeachLanguage") {
        }

        public string ContextKey { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            // The installed languages are looked up for the site's compatibility level. When the
            // context has no site, the server's major version is used instead.
            var languages = SPLanguageSettings.GetGlobalInstalledLanguages(ctx.Site != null ? ctx.Site.CompatibilityLevel : SharePointUtility.MajorServerVersion);
            SetupActionResult result = null;
            foreach (SPLanguage language in languages) {
                SetupActionResult itemRes = null;
                var newCtx = new SetupContext(ctx);
                try {
                    if (this.ContextKey != null) {
                        // The numeric LCID is stored, not the SPLanguage object.
                        newCtx[this.ContextKey] = language.LCID;
                    }
                    // Execute the subactions
                    itemRes = this.ExecuteSubactions(newCtx);
                } catch (Exception ex) {
                    // If HandleException accepts the error, this language contributes a null
                    // result; otherwise the exception is rethrown.
                    if (!HandleException(newCtx, ex)) throw;
                }
                result = SetupActionResult.Combine(result, itemRes);
            }

            return result;
        }
    }
}
