/*
 * Runs nested actions against the web's search navigation collection by fixing the base type to
 * Search.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("SearchNavigation")]
    public sealed class SearchNavigationSetupAction : NavigationSetupAction
    {
        public SearchNavigationSetupAction()
            : base("SearchNavigation", SearchType)
        {
        }
    }
}
