/*
 * Runs the sub-actions once for each line of a text file. Each line runs in its own context built
 * from the caller's context, which holds the line under ContextKey when ContextKey is set. Results
 * are combined, and the result is null for an empty file.
 */
using System;
using System.IO;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Loop the sub actions for each line defined in a text file.
    /// </summary>
    [SetupAction("LoopText")]
    [SetupAction("ForeachLine")]
    public sealed class ForeachLineLoopSetupAction : CompositeSetupAction {

        public ForeachLineLoopSetupAction()
            : base("ForeachLine") {
        }

        public string Path { get; set; }

        public string ContextKey { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            var path = ctx.ResolvePath(this.Path);
            // A missing file gives Ignored instead of an error.
            if (!File.Exists(path)) return SetupActionResult.Create(SetupResultLevel.Ignored);

            // The whole file is read at once. Blank lines become empty strings, and each one still
            // gets a pass of the sub-actions.
            var lines = File.ReadAllLines(path);
            SetupActionResult result = null;
            foreach (var line in lines) {
                SetupActionResult itemRes = null;
                SetupContext newCtx = new SetupContext(ctx);
                try {
                    if (this.ContextKey != null) {
                        newCtx[this.ContextKey] = line;
                    }
                    // Execute the subactions
                    itemRes = this.ExecuteSubactions(newCtx);
                } catch (Exception ex) {
                    // If HandleException accepts the error, this line contributes a null result;
                    // otherwise the exception is rethrown.
                    if (!HandleException(newCtx, ex)) throw;
                }
                result = SetupActionResult.Combine(result, itemRes);
            }

            return result;
        }
    }
}
