/*
 * Picks one of the web's navigation node collections by Type and runs nested actions with that
 * collection as context object, which is where NavigationNode actions get the nodes they work on.
 * Type is matched with case, accepting "QL" or Quicklaunch, "Top" or Topbar, and Search; any other
 * value throws.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class NavigationSetupAction : CompositeSetupAction
    {
        /// <summary>
        /// Type names that the switch below accepts, alongside the short forms "QL" and "Top".
        /// </summary>
        protected const string QuicklaunchType = "Quicklaunch";
        protected const string TopbarType = "Topbar";
        protected const string SearchType = "Search";

        internal NavigationSetupAction()
        {
        }

        internal NavigationSetupAction(string type)
        {
            this.Type = type;
        }

        internal NavigationSetupAction(string name, string type)
            : base(name)
        {
            this.Type = type;
        }

        protected string Type { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPNavigationNodeCollection nodes = null;
            switch (Type)
            {
                case "QL":
                case QuicklaunchType:
                    nodes = ctx.Web.Navigation.QuickLaunch;
                    break;
                case "Top":
                case TopbarType:
                    nodes = ctx.Web.Navigation.TopNavigationBar;
                    break;
                case SearchType:
                    nodes = ctx.Web.Navigation.SearchNav;
                    break;
                default:
                    // Raised for a null or unknown Type, since case matters, so "quicklaunch" is
                    // rejected.
                    throw new SetupException("Wrong navigation type");
            }
            return ExecuteSubactionsForObject(ctx, nodes);
        }
    }
}
