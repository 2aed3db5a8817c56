/*
 * Decides whether elevated execution is allowed by evaluating the condition stored in the
 * context's Options.AllowElevated. Missing options or a missing condition mean that elevation is
 * not allowed.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("IsElevationAllowed")]
    public sealed class IsElevationAllowedCondition : BaseCondition
    {
        public IsElevationAllowedCondition()
            : base("IsElevationAllowed")
        {
        }

        public override bool Check(SetupContext ctx)
        {
            bool match = false;

            if (ctx.Options != null)
            {
                if (ctx.Options.AllowElevated != null)
                {
                    match = ConditionUtility.Check(ctx.Options.AllowElevated, ctx, false);
                }
            }

            return match;
        }
    }
}
