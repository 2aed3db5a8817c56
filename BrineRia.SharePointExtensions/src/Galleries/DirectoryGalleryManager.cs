/*
 * Builds gallery items from the files directly inside a local directory whose path comes from the
 * configured Url. View is the file search pattern, and a null View means "*.*". Each matching file
 * becomes an item keyed by its full file name and titled by that name without its extension.
 * Errors, including a missing directory, are logged and rethrown wrapped in a GalleryException.
 * Copying is not supported.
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
	[Serializable()]
	internal sealed class DirectoryGalleryManager : GalleryManager
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(DirectoryGalleryManager));



		public DirectoryGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}


		protected override GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls)
		{
			GalleryConfiguration galleryConf = this.Configuration;

			List<GalleryItem> items = null;

			try	{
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

				// Only a null View falls back to "*.*"; any other value, including an empty one,
				// is passed to GetFiles as it is.
				FileInfo[] files = folder.GetFiles(galleryConf.View ?? "*.*", SearchOption.TopDirectoryOnly);
				// When no file matches, items stays null and the method returns null instead of an
				// empty array.
				if(files.Length > 0)	{
					items = new List<GalleryItem>(files.Length);

					GalleryItem item;
					foreach(FileInfo file in files)	{
						item = new GalleryItem();
						if(completeUrls)	{
							item.Url = file.FullName;
						}
						else	{
							item.Url = "~/" + file.Name;
						}
						// For example, "logo.png" gives key "logo.png", title "logo" and, for
						// relative URLs, "~/logo.png".
						item.Key = file.Name;
						item.Title = Path.GetFileNameWithoutExtension(file.Name);

						items.Add(item);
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
