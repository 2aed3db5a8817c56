using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Process multiple setup actions by executing them in order.
    /// </summary>
    [SetupAction("Actions")]
    public sealed class MultipleSetupAction : CompositeSetupAction {

        public MultipleSetupAction()
            : base("Actions") {
        }

        /// <summary>
        /// Sub actions run in order on the same context, with no child context per action.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            return this.ExecuteSubactions(ctx);
        }
    }
}
