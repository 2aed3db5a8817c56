/*
 * Builds its sub-actions lazily. PrepareActions runs on the first Execute only, and every Execute
 * then runs ExecuteSubactions.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    internal abstract class PreparedCompositeSetupAction : CompositeSetupAction {
        private bool actionsAdded = false;

        protected PreparedCompositeSetupAction(String name)
            : base(name) {
        }

        protected override SetupActionResult Execute(SetupContext ctx) {
            if (!this.actionsAdded) {
                this.PrepareActions(ctx);
                // Once set, later calls reuse the actions prepared from the first context.
                this.actionsAdded = true;
            }
            return this.ExecuteSubactions(ctx);
        }

        protected abstract void PrepareActions(SetupContext ctx);
    }
}
