/*
 * Copies or removes a feature's setup files, either directly in this process or through a one-time
 * timer job, as chosen by the filecopy.Method property. Install, Uninstall and Update accept
 * receiver properties, a feature or a definition. They resolve a web application only for
 * WebApplication-scoped features and end in the overload that takes a definition and a web
 * application. The Get* helpers turn filecopy.* properties into paths and flags.
 */
using System;
using System.IO;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions
{
	internal sealed class SetupFileCopyHelper 
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(SetupFileCopyHelper));

		/// <summary>
		/// None is the zero value and comes only from Enum.Parse, for example "none" or "0"; a
		/// missing property gives Ignore. Neither one copies anything.
		/// </summary>
		internal enum CopyMethod
		{
			None    = 0,
			Ignore  = 1,
			Local   = 2,
			Job     = 3,
		}
		
		const string DefaultFileCopyFileName = "filecopy.xml";
		const string FileCopyFeatureProperty = "filecopy.File";
		internal const string NameFeatureProperty = "filecopy.Name";
		const string OverwriteFeatureProperty = "filecopy.Overwrite";

		/// <summary>
		/// With no feature instance attached, as in install-time callbacks, only the definition is
		/// used and the web application is null.
		/// </summary>
		public static void Install(SPFeatureReceiverProperties properties)
		{
			if (properties.Feature == null)
			{
				Install(properties.Definition);
				return;
			}
			Install(properties.Feature);
		}

		public static void Install(SPFeature feature)
		{
			SPFeatureDefinition featureDef = feature.Definition;

			SPWebApplication webApp = null;
			if (featureDef.Scope == SPFeatureScope.WebApplication)
			{
				webApp = FeatureUtility.GetFeatureWebApplication(feature);
			}

			Install(featureDef, webApp);
		}

		public static void Install(SPFeatureDefinition featureDef)
		{
			Install(featureDef, null);
		}

		public static void Install(SPFeatureDefinition featureDef, SPWebApplication webApp)
		{
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(String.Format("Copying files for feature {0}.", featureDef.DisplayName));
			}

			CopyMethod copyMethod = GetCopyMethod(featureDef);
			// None and Ignore have no case here, so nothing is done for them.
			switch (copyMethod)
			{
				case CopyMethod.Local:
					SetupFileCopy fileCopy = new SetupFileCopy(featureDef);
					// A missing copy definition only produces a warning, so activation goes on.
					if (!fileCopy.Exists)
					{
						if (s_log.IsWarnEnabled)
						{							
							s_log.Warn(String.Format("Could not find copy definition in path {0}", fileCopy.XmlPath));
						}
						break;
					}

					fileCopy.CopyFiles(webApp);
					if (s_log.IsInfoEnabled)
					{
						s_log.Info(String.Format("Success copied files {0}.", featureDef.DisplayName));
					}
					break;
				case CopyMethod.Job:
					// The two flags are false here; Uninstall passes true and false, and Update
					// passes false and true.
					SetupFileCopyJobDefinition.ExecuteOnce(featureDef, webApp, false, false);
					break;
			}
		}

		public static void Uninstall(SPFeatureReceiverProperties properties)
		{
			if (properties.Feature == null)
			{
				Uninstall(properties.Definition, null);
				return;
			}
			Uninstall(properties.Feature);
		}

		public static void Uninstall(SPFeature feature)
		{
			SPFeatureDefinition featureDef = feature.Definition;

			SPWebApplication webApp = null;
			if (featureDef.Scope == SPFeatureScope.WebApplication)
			{
				webApp = FeatureUtility.GetFeatureWebApplication(feature);
			}

			Uninstall(featureDef, webApp);
		}

		public static void Uninstall(SPFeatureDefinition featureDef, SPWebApplication webApp)
		{
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(String.Format("Uninstalling web.config modifications for feature {0}.", featureDef.DisplayName));
			}

			CopyMethod copyMethod = GetCopyMethod(featureDef);
			// Job removal reuses ExecuteOnce with its first flag set. Local removes the files in
			// this process. None and Ignore only log.
			if (copyMethod == CopyMethod.Job)
			{
				SetupFileCopyJobDefinition.ExecuteOnce(featureDef, webApp, true, false);

				if (s_log.IsInfoEnabled)
				{
					s_log.Info(String.Format("Success created job for file copy {0}.", featureDef.DisplayName));
				}
			}
			else if (copyMethod == CopyMethod.Local)
			{
				SetupFileCopy fileCopy = new SetupFileCopy(featureDef);

				fileCopy.RemoveFiles(webApp);
				if (s_log.IsInfoEnabled)
				{
					s_log.Info(String.Format("Success copied files {0}.", featureDef.DisplayName));
				}
			}
			else
			{
				if (s_log.IsInfoEnabled)
				{
					s_log.Info(String.Format("No copy method for feature {0}.", featureDef.DisplayName));
				}
			}
		}

		public static void Update(SPFeatureReceiverProperties properties)
		{
			// There is no definition-only fallback here, so properties.Feature must be non-null.
			Update(properties.Feature);
		}

		public static void Update(SPFeature feature)
		{
			SPFeatureDefinition featureDef = feature.Definition;

			SPWebApplication webApp = null;
			if (featureDef.Scope == SPFeatureScope.WebApplication)
			{
				webApp = FeatureUtility.GetFeatureWebApplication(feature);
			}

			Update(featureDef, webApp);
		}

		public static void Update(SPFeatureDefinition featureDef, SPWebApplication webApp)
		{
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(String.Format("Update file copy for feature {0}.", featureDef.DisplayName));
			}

			CopyMethod copyMethod = GetCopyMethod(featureDef);
			if (copyMethod == CopyMethod.Job)
			{
				SetupFileCopyJobDefinition.ExecuteOnce(featureDef, webApp, false, true);

				if (s_log.IsInfoEnabled)
				{
					s_log.Info(String.Format("Success created job for file copy {0}.", featureDef.DisplayName));
				}
			}
			else if (copyMethod == CopyMethod.Local)
			{
				SetupFileCopy fileCopy = new SetupFileCopy(featureDef);
				// Unlike Install's local branch, this sets Overwrite to true before copying.
				fileCopy.Overwrite = true;

				fileCopy.CopyFiles(webApp);
				if (s_log.IsInfoEnabled)
				{
					s_log.Info(String.Format("Success copied files {0}.", featureDef.DisplayName));
				}
			}
			else
			{
				if (s_log.IsInfoEnabled)
				{
					s_log.Info(String.Format("No copy method for feature {0}.", featureDef.DisplayName));
				}
			}
		}

		/// <summary>
		/// An empty value gives Ignore. Otherwise the value is lowercased, so i/ignore map to
		/// Ignore, copy/local to Local and job to Job; for example, "Copy" gives Local.
		/// </summary>
		private static CopyMethod GetCopyMethod(SPFeatureDefinition featureDef)
		{
			string value = FeatureUtility.GetProperty(featureDef, "filecopy.Method");
			if (String.IsNullOrEmpty(value))
			{
				return CopyMethod.Ignore;
			}
			
			CopyMethod result = CopyMethod.None;
			switch (value.ToLower())
			{
				case "i":
				case "ignore":
					result = CopyMethod.Ignore;
					break;
				case "copy":
				case "local":
					result = CopyMethod.Local;
					break;
				case "job":
					result = CopyMethod.Job;
					break;
				default:
					// Enum.Parse ignores case and also accepts numeric text, so "3" gives Job.
					// Text that matches no name throws ArgumentException, which reaches the
					// caller.
					result = (CopyMethod)Enum.Parse(typeof(CopyMethod), value, true);
					break;
			}

			return result;
		}

		internal static string GetCopyDefinitionPath(SPFeatureDefinition featureDef)
		{
			// Reads filecopy.File with filecopy.xml as the default; returns null if the value is
			// empty.
			string xmlFile = FeatureUtility.GetProperty(featureDef, FileCopyFeatureProperty, DefaultFileCopyFileName);
			if (String.IsNullOrEmpty(xmlFile))
			{
				return null;
			}

			string path;
			// A plain relative value is joined to the feature's RootDirectory, so
			// "MyFeature/filecopy.xml" ends up under the feature folder. Values starting with %
			// and rooted paths go through SharePointUtility.ResolvePath instead.
			if (!xmlFile.StartsWith("%") && !Path.IsPathRooted(xmlFile))
			{
				path = Path.Combine(featureDef.RootDirectory, xmlFile);
			}
			else
			{
				path = SharePointUtility.ResolvePath(xmlFile);
			}

			return path;
		}

		internal static string GetCopySourcePath(SPFeatureDefinition featureDef)
		{
			// Reads filecopy.Name, falling back to the feature's display name.
			string path = FeatureUtility.GetProperty(featureDef, NameFeatureProperty, featureDef.DisplayName);
			if (String.IsNullOrEmpty(path))
			{
				return null;
			}

			// GetGenericSetupPath makes this a full path under the SharePoint installation folder,
			// so "Folder Name" resolves to setup\Folder Name beneath it.
			return SPUtility.GetGenericSetupPath(Path.Combine("setup", path));
		}

		internal static bool GetCopyOverwrite(SPFeatureDefinition featureDef)
		{
			return FeatureUtility.GetProperty(featureDef, OverwriteFeatureProperty, false);
		}
	}
}
