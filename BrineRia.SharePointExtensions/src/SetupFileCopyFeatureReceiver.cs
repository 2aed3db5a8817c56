/*
 * Feature receiver for file copying only. Activation and install call SetupFileCopyHelper.Install,
 * and deactivation and uninstall call SetupFileCopyHelper.Uninstall. Each call is gated by
 * filecopy.OnActivate or filecopy.OnInstall, with false as the default. It leaves web.config
 * untouched and handles no upgrades.
 */
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
	public sealed class SetupFileCopyFeatureReceiver : SPFeatureReceiver
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:BrineRia.SharePointExtensions.SetupFileCopyFeatureReceiver"/> class.
		/// </summary>
		public SetupFileCopyFeatureReceiver()
		{
		}

		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnActivate", false))
			{
				SetupFileCopyHelper.Install(properties);
			}
		}

		/// <summary>
		/// Gated by the same property as FeatureActivated, so files are removed only when
		/// activation copied them.
		/// </summary>
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnActivate", false))
			{
				SetupFileCopyHelper.Uninstall(properties);
			}
		}

		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnInstall", false))
			{
				SetupFileCopyHelper.Install(properties);
			}
		}

		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnInstall", false))
			{
				SetupFileCopyHelper.Uninstall(properties);
			}
		}
	}
}
