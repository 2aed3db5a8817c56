/*
 * Declares an abstract base for app setup actions that takes the action name through its
 * constructor, and registers a concrete "App" action on that base which adds no behaviour of its
 * own.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class AppSetupAction : SetupAction
    {
        protected AppSetupAction(string name) : base(name)
        {
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var web = ctx.Web;
            return null;
        }
        private void InstallApp(SetupContext spctx)
        {
            SPAppInstance appInstance;

    
            SPWeb web = spctx.Web;
            SPApp spApp = null;

            var appInstanceId = spApp.CreateAppInstance(web);
            appInstance = SPAppCatalog.GetAppInstance(web, appInstanceId);
            appInstance.Install();
            appInstance = SPAppCatalog.GetAppInstance(web, appInstanceId);

        }

    }

    /// <summary>
    /// Registered under "App"; it inherits Execute from AppSetupAction unchanged.
    /// </summary>
    [SetupAction("App")]
    public sealed class GeneralAppSetupAction : AppSetupAction
    {
        public GeneralAppSetupAction()
            : base("App")
        {
        }
    }
}
