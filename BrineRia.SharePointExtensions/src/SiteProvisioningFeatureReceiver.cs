using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Security.Principal;

using SP = Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// A feature receiver that provision all settings at feature activation time.
    /// </summary>
    public sealed class SiteProvisioningFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// All provisioning is left to SiteProvisioningUtility; this receiver adds no work of its
        /// own around that call.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SiteProvisioningUtility.FeatureActivated(properties);
            }
            catch (Exception)
            {
                // Raising the exception allow the errors to be visible, but causes the
                // feature activation to fail, remove the feature and deletes the
                // partially provisioned site. Provisioning exceptions should probabily
                // not raised so that the feature can be activated when it is possible
                // and the administrator can manually correct what is not working.
                throw;
            }
        }

        /// <summary>
        /// Provisioned settings stay on the site after deactivation, so activating again runs
        /// provisioning over a site that keeps its earlier settings.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // We do not undo a provision at activation time for security and data loss reasons.
        }

        /// <summary>
        /// Installation is not tied to any one site, so nothing is provisioned here.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // Each site must be activated separately
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // We do not undo a provision at activation time for security and data loss reasons.
        }
    }
}
