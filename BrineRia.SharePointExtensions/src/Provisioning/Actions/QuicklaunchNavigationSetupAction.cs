/*
 * Runs nested actions against the web's quick launch collection by fixing the base type to
 * Quicklaunch.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("QuicklaunchNavigation")]
    public sealed class QuicklaunchNavigationSetupAction : NavigationSetupAction
    {
        public QuicklaunchNavigationSetupAction()
            : base("QuicklaunchNavigation", QuicklaunchType)
        {
        }
    }
}
