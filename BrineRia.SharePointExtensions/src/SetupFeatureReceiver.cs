/*
 * Handles feature lifecycle events by passing them to SetupFileCopyHelper for file copying and to
 * WebConfigModificator for web.config changes. Each step runs only when its boolean feature
 * property (filecopy.OnActivate, filecopy.OnInstall, webconfig.OnActivate or webconfig.OnInstall)
 * is set, with false as the default. Activation and install do the files first; deactivation and
 * uninstall undo the web.config changes first. Upgrades are routed by action name, not by these
 * properties.
 */
using System;
using System.Collections.Generic;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Setup Feature Receiver (file copy and web.config modifications)
	/// </summary>
	/// <remarks>
	/// <FeatureDefinitionProperties>
	///		<Property Key="filecopy.Name" Value="Folder Name" />
	///		<Property Key="filecopy.File" Value="MyFeature/filecopy.xml" />
	///		<Property Key="filecopy.OnActivate" Value="true" />
	///		<Property Key="filecopy.OnInstall" Value="true" />
	/// </FeatureDefinitionProperties>
	/// </remarks>
	public sealed class SetupFeatureReceiver : SPFeatureReceiver
	{
		/// <summary>
		/// Used only to warn about unknown upgrade action names.
		/// </summary>
		private static ILog s_log = LogFactory.GetLogger(typeof(SetupFeatureReceiver));

		/// <summary>
		/// Initializes a new instance of the <see cref="T:BrineRia.SharePointExtensions.SetupFeatureReceiver"/> class.
		/// </summary>
		public SetupFeatureReceiver()
		{
		}

		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnActivate", false))
			{
				SetupFileCopyHelper.Install(properties);
			}
			if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnActivate", false))
			{
				WebConfigModificator.InstallModifications(properties);
			}
		}

		/// <summary>
		/// Uses the same OnActivate properties as FeatureActivated, so teardown undoes exactly the
		/// steps that activation ran.
		/// </summary>
		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnActivate", false))
			{
				WebConfigModificator.UninstallModifications(properties);
			}
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnActivate", false))
			{
				SetupFileCopyHelper.Uninstall(properties);
			}
		}

		/// <summary>
		/// Same pattern as activation, but gated by the OnInstall properties.
		/// </summary>
		public override void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnInstall", false))
			{
				SetupFileCopyHelper.Install(properties);
			}
			if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnInstall", false))
			{
				WebConfigModificator.InstallModifications(properties);
			}
		}

		public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
			if (FeatureUtility.GetProperty(properties.Definition, "webconfig.OnInstall", false))
			{
				WebConfigModificator.UninstallModifications(properties);
			}
			if (FeatureUtility.GetProperty(properties.Definition, "filecopy.OnInstall", false))
			{
				SetupFileCopyHelper.Uninstall(properties);
			}
		}

		public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
		{
			// The action name picks which helper runs again. The filecopy path reads
			// properties.Feature, so it needs a feature instance.
			switch (upgradeActionName)
			{
				case "webconfig":
					WebConfigModificator.UpdateModifications(properties);
					break;
				case "filecopy":
					SetupFileCopyHelper.Update(properties);
					break;
				default:
					// Unknown names are only logged, so the upgrade continues instead of failing.
					s_log.Warn(String.Format("Unknown upgrade action {0}", upgradeActionName));
					break;
			}
		}
	}
}
