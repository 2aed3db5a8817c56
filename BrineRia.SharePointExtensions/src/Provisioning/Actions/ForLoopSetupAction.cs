/*
 * Runs the sub-actions once for each integer from Start to End inclusive. Each pass runs in its
 * own context built from the caller's context, and that context carries the counter under
 * ContextKey when ContextKey is set. Start defaults to 1 and End defaults to 0, so the loop does
 * nothing unless End is given.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {

    /// <summary>
    /// Loop the sub actions for a certain number of times.
    /// </summary>
    [SetupAction("For")]
    [SetupAction("Loop")]
    public sealed class ForLoopSetupAction : CompositeSetupAction {

        public ForLoopSetupAction()
            : base("For") {
        }

        public SetupProperty Start { get; set; }

        public SetupProperty End { get; set; }

        public string ContextKey { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            // Example: Start unset and End = 3 runs the sub-actions with 1, 2 and 3. Start = 5
            // with End = 4 runs nothing.
            var start = 1;
            if (this.Start != null) {
                start = SetupProperty.GetValue<int>(this.Start, ctx);
            }
            var end = 0;
            if (this.End != null) {
                end = SetupProperty.GetValue<int>(this.End, ctx);
            }
            // Stays null when the loop runs zero times, and that null is what gets returned.
            SetupActionResult result = null;
            for (var i = start; i <= end; i++) {
                SetupActionResult itemRes = null;
                // Each pass gets its own context, and the counter is written there, not into ctx.
                SetupContext newCtx = new SetupContext(ctx);
                try {
                    if (this.ContextKey != null) {
                        newCtx[this.ContextKey] = i;
                    }
                    // Execute the subactions
                    itemRes = this.ExecuteSubactions(newCtx);
                } catch (Exception ex) {
                    // If HandleException accepts the error, itemRes stays null for this pass and
                    // the loop goes on; otherwise the exception is rethrown and the loop stops.
                    if (!HandleException(newCtx, ex)) throw;
                }
                result = SetupActionResult.Combine(result, itemRes);
            }

            return result;
        }

    }
}
