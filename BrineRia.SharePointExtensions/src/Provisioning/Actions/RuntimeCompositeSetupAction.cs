/*
 * Builds a new list of sub-actions on every ExecuteSubactions call. PrepareActions fills that list
 * from the current context, and SetupActionUtility.ExecuteActions then runs it.
 */
using System;
using System.Collections.Generic;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {

    internal abstract class RuntimeCompositeSetupAction : CompositeSetupAction {

        protected RuntimeCompositeSetupAction(String name)
            : base(name) {
        }

        protected abstract void PrepareActions(SetupContext ctx, IList<SetupAction> actions);

        protected SetupActionResult ExecuteSubactions(SetupContext ctx) {
            var actions = new List<SetupAction>();
            this.PrepareActions(ctx, actions);
            return SetupActionUtility.ExecuteActions(this, actions, ctx);
        }
    }
}
