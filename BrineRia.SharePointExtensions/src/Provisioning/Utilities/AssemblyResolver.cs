using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrineRia.Common.Logging;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	/// <summary>
	/// Hooks AppDomain.AssemblyResolve so that assemblies the runtime cannot find are loaded from
	/// registered bin folders.
	/// </summary>
	internal static class AssemblyResolver
	{
		#region Constants
		private static ILog s_log = LogFactory.GetLogger(typeof(AssemblyResolver));
		#endregion

		#region Fields
		private static IList<string> registeredPaths = new List<string>();
		#endregion

		#region RegisterResolver(*)

		/// <summary>
		/// Register the given SharePoint site to resolve assemblies from its bin folder.
		/// </summary>
		/// <param name="site"></param>
		public static void RegisterResolver(Microsoft.SharePoint.SPSite site)
		{
			RegisterResolver(site.WebApplication, site.Zone);
		}

		/// <summary>
		/// Register the web application to resolve assemblies from its bin folder.
		/// </summary>
		/// <param name="webapp"></param>
		public static void RegisterResolver(SPWebApplication webapp)
		{
			RegisterResolver(webapp.GetIisSettingsWithFallback(SPUrlZone.Default));
		}

		/// <summary>
		/// Register the path of the web application zone to resolve assemblies.
		/// </summary>
		/// <param name="webapp"></param>
		/// <param name="zone"></param>
		public static void RegisterResolver(SPWebApplication webapp, SPUrlZone zone)
		{
			RegisterResolver(webapp.GetIisSettingsWithFallback(zone));
		}

		/// <summary>
		/// Register the given iis settings.
		/// </summary>
		/// <param name="settings"></param>
		public static void RegisterResolver(SPIisSettings settings)
		{
			RegisterResolver(Path.Combine(settings.Path.FullName, "bin"));
		}

		/// <summary>
		/// Register the path of the given directory to resolve assemblies
		/// </summary>
		/// <param name="path"></param>
		public static void RegisterResolver(string path)
		{
			// Paths are compared upper-cased, so one folder that differs only in case gets a
			// single handler. A path is recorded even when its directory is missing, so
			// registering it again later adds no handler.
			lock (registeredPaths)
			{
				if (registeredPaths.Contains(path.ToUpper()))
					return;

				registeredPaths.Add(path.ToUpper());
			}

            if (!Directory.Exists(path))
                return;

            if (s_log.IsInfoEnabled)
                s_log.Info(String.Format("Add assembly resolve path: {0}", path));

			// One handler is added per distinct path and is never removed. Each handler captures
			// its own path.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, args)=>AssemblyResolve(args, path));
        }

		#endregion

		#region private method
		/// <summary>
		/// Matches by simple name only, ignoring version and culture. Returns null when no file is
		/// found or loading fails, which lets other handlers try.
		/// </summary>
		private static Assembly AssemblyResolve(ResolveEventArgs args, string path)
		{
			Assembly asm = null;
			try
			{
				AssemblyName asmName = new AssemblyName(args.Name);

				// look in bin
				string asmPath = Path.Combine(path, asmName.Name + ".dll");
				if (File.Exists(asmPath))
				{
					asm = Assembly.LoadFrom(asmPath);
				}
				else // look in config/bin folder
				{
					asmPath = Path.Combine(SPUtility.GetGenericSetupPath("config/bin"), asmName.Name + ".dll");
					if (File.Exists(asmPath))
					{
						asm = Assembly.LoadFrom(asmPath);
					}
				}
			}
			catch (Exception ex)
			{
				if (s_log.IsWarnEnabled)
					s_log.Warn(String.Format(
						"Assembly '{0}' not loaded. {1}", args.Name, ex.Message));
			}

			return asm;
		}

		#endregion

	}
}
