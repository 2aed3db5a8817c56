/*
 * Runs the sub-actions once for each string produced by evaluating Elements. Each element runs in
 * its own context built from the caller's context, which holds the element under ContextKey when
 * ContextKey is set. Results are combined across elements, and the result is null when there are
 * no elements.
 */
using System;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Loop the sub actions for each element listed with the arguments of this action.
    /// </summary>
    [SetupAction("LoopElement")]
    [SetupAction("ForeachElement")]
    public sealed class ForeachElementLoopSetupAction : CompositeSetupAction {

        public ForeachElementLoopSetupAction()
            : base("ForeachElement") {
        }

        public SetupProperty Elements { get; set; }

        public string ContextKey { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            // Elements is evaluated against the context into a collection of strings.
            var elements = SetupProperty.GetValueAsStringCollection(this.Elements, ctx);
            SetupActionResult result = null;
            foreach (var element in elements) {
                SetupActionResult itemRes = null;
                var newCtx = new SetupContext(ctx);
                try {
                    if (this.ContextKey != null) {
                        // The element string is stored as it is in the per-element context.
                        newCtx[this.ContextKey] = element;
                    }
                    // Execute the subactions
                    itemRes = this.ExecuteSubactions(newCtx);
                } catch (Exception ex) {
                    // If HandleException accepts the error, this element contributes a null
                    // result; otherwise the loop stops and the exception is rethrown.
                    if (!HandleException(newCtx, ex)) throw;
                }
                result = SetupActionResult.Combine(result, itemRes);
            }

            return result;
        }
    }
}
