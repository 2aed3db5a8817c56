/*
 * Runs nested actions against the web's top navigation bar, optionally first switching whether the
 * web uses shared navigation. Nested actions run only while shared navigation is off.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("TopbarNavigation")]
    public sealed class TopbarNavigationSetupAction : NavigationSetupAction
    {
        public TopbarNavigationSetupAction()
            : base("TopbarNavigation", TopbarType)
        {
        }

        /// <summary>
        /// Null leaves UseShared unchanged.
        /// </summary>
        public bool? Shared { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPNavigation navigation = ctx.Web.Navigation;
            if (Shared.HasValue)
            {
                if (navigation.UseShared != Shared.Value)
                {
                    navigation.UseShared = Shared.Value;
                    // Switching shared navigation on returns at once, so nested actions do not run
                    // in that pass.
                    if (navigation.UseShared)
                    {
                        return SetupActionResult.Create(SetupResultLevel.Success, "Changed navigation to shared");
                    }
                }
            }
            // While shared navigation is on, nested actions are skipped and the result is Ignored;
            // switching it off falls through to run them.
            if (navigation.UseShared)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }
            else
            {
                return base.ExecuteLoop(ctx);
            }
        }

    }
}
