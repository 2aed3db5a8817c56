/*
 * Registers a setup action under the tag "Action" whose Execute does nothing and returns null as
 * its result.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Action")]
    public sealed class EmptySetupAction : SetupAction
    {
        public EmptySetupAction()
            : base("Action")
        { }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            return null;
        }
    }
}
