using System.Collections.Generic;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Applies the corresponding configuration file when this feature is activated.
    /// </summary>
    public sealed class WebConfigModFeatureReceiver : SPFeatureReceiver
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(WebConfigModFeatureReceiver));

        #region Public methods

        /// <summary>
        /// Processes feature activation operations.
        /// </summary>
        /// <param name="properties">An object that represents the properties of the event that occurred.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Webconfig update has to be done at activation time if configured to do so.
            if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnActivate", false))
            {
                WebConfigModificator.InstallModifications(properties);
            }
        }

        /// <summary>
        /// Processes feature deactivation operations.
        /// </summary>
        /// <param name="properties">An object that represents the properties of the event that occurred.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Webconfig update only has to be rolled back at deactivation time if modifications were installed at activation time.
            if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnActivate", false))
            {
                // The property name and false default must stay identical to FeatureActivated, for
                // the same pairing reason.
                WebConfigModificator.UninstallModifications(properties);
            }
        }

        /// <summary>
        /// Processes feature install operations.
        /// </summary>
        /// <param name="properties">An object that represents the properties of the event that occurred.</param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // Webconfig update has to be done at install time if configured to do so.
            if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnInstall", true))
            {
                // This property defaults to true, unlike webconfig.OnActivate, so a feature that
                // sets neither gets its modifications at install time only. If both are true,
                // InstallModifications runs at install and again at activation.
                WebConfigModificator.InstallModifications(properties);
            }
        }

        /// <summary>
        /// Processes feature uninstall operations.
        /// </summary>
        /// <param name="properties">An object that represents the properties of the event that occurred.</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // Webconfig update only has to be rolled back at uninstall time if modifications were installed at install time.
            if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnInstall", true))
            {
                // The property name and default must match FeatureInstalled so that removal
                // mirrors installation. Changing only one default would leave modifications behind
                // or remove ones never added.
                WebConfigModificator.UninstallModifications(properties);
            }
        }

        /// <summary>
        /// Processes feature upgrade operations.
        /// </summary>
        /// <param name="properties">An object that represents the properties of the event that occurred.</param> 
        /// <param name="upgradeActionName">The unique identifier of the upgrade action that the derived class defined.</param> 
        /// <param name="parameters">A collection of properties. If the custom upgrade action has parameters, the properties serve as an input to the action. </param>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            // Only the "webconfig" action does anything. Any other name, including null, falls to
            // the default branch and is ignored without error.
            switch (upgradeActionName)
            {
                case "webconfig":
                    // This runs whatever webconfig.OnActivate and webconfig.OnInstall say, because
                    // neither flag is checked here.
                    WebConfigModificator.UpdateModifications(properties);
                    break;
                default:
                    break;
            }
        }
        #endregion
    }
}
