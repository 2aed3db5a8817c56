using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Jobs
{
    /// <summary>
    /// Installs the setup job on the feature's web application on activation and removes it on deactivation
    /// (feature <see cref="SetupJobConstants.JobFeatureId"/>, properties as read by <see cref="SetupJobInstaller"/>).
    /// </summary>
    public sealed class SetupJobFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SetupJobInstaller.Install(properties);
        }

        /// <summary>
        /// Runs before the feature is removed, so the installer can still read the feature's job
        /// name and find the job to delete.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SetupJobInstaller.Uninstall(properties);
        }
    }
}
