/*
 * Builds gallery items from the immediate subfolders of a local directory whose path comes from
 * the configured Url. FetchListItems keeps a subfolder if View is empty, or if the subfolder
 * directly contains at least one file matching View as a file pattern. Each kept subfolder becomes
 * an item whose key and title are the folder name without any extension. Every failure, including
 * a missing directory, is logged as a warning and rethrown wrapped in a GalleryException. Copying
 * into a SharePoint list is not supported.
 */
using System;
using BrineRia.Common.Security;
using BrineRia.Common.Logging;
using System.IO;
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions;


namespace BrineRia.SharePointExtensions.Galleries
{
	/// <summary>
	/// Creates a list of items from subdirectories of a given folder.
	/// </summary>
	[Serializable()]
	internal sealed class DirectoriesGalleryManager : GalleryManager
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(DirectoriesGalleryManager));



		public DirectoriesGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}


		protected override GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls)
		{
			GalleryConfiguration galleryConf = this.Configuration;

			List<GalleryItem> items = null;

			try	{
				// The configured Url is passed through SharePointUtility.ResolvePath before it is
				// used as a directory path.
				DirectoryInfo folder = new DirectoryInfo(SharePointUtility.ResolvePath(galleryConf.Url));

				if(! folder.Exists)	{
					throw new GalleryException(
						string.Format(this.LoadResource("error.directory.notfound"), galleryConf.Url)
					);
				}

				if(s_log.IsDebugEnabled)	{
					s_log.Debug(string.Format(
						"Get Gallery Items from directory '{0}' with pattern {1}.", folder.FullName, galleryConf.View));
				}

				DirectoryInfo[] folders = folder.GetDirectories("*.*", SearchOption.TopDirectoryOnly);
				// With no subfolders, items stays null and the method returns null; when
				// subfolders exist but none pass the filter, it returns an empty array.
				if(folders.Length > 0)	{
					items = new List<GalleryItem>(folders.Length);

					GalleryItem item;
					foreach(DirectoryInfo subFolder in folders)	{
						// View acts as a file search pattern here. For example, View "*.jpg" keeps
						// only subfolders that directly hold a .jpg file.
						if(string.IsNullOrEmpty(galleryConf.View) || subFolder.GetFiles(galleryConf.View).Length > 0)	{
							item = new GalleryItem();
							if(completeUrls)	{
								item.Url = subFolder.FullName;
							}
							else	{
								// Relative URLs are "~/" plus the folder name, so subfolder Photos
								// gives "~/Photos".
								item.Url = "~/" + subFolder.Name;
							}
							// GetFileNameWithoutExtension drops the text from the last dot on, so
							// a folder named "Summer.Trip" gets key and title "Summer".
							item.Key = Path.GetFileNameWithoutExtension(subFolder.Name);
							item.Title = item.Key;

							items.Add(item);
						}
					}
				}
			}
			catch(Exception ex)	{
				if(s_log.IsWarnEnabled)	{
					s_log.Warn("Unexpected error getting list items from directory", ex);
				}

				throw new GalleryException(
					string.Format("Unexpected error getting list items from directory {0}.", galleryConf.Url), ex);
			}

			if(items == null)	{
				return null;
			}

			return items.ToArray();
		}


		protected override int CopyListItems(GalleryContext gctx, SPList targetList, GalleryCopyParams options)
		{
			throw new System.NotSupportedException();
		}
	}
}
