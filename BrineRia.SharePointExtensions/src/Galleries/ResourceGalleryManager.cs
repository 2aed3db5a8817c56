/*
 * Lists the manifest resource names of the assembly in the gallery context as gallery items. Each
 * resource name is the key and the complete URL, gets "~/" in front for relative URLs, and gives a
 * title without its last extension. A null assembly and any other error are logged and rethrown
 * wrapped in a GalleryException. Copying is not supported.
 */
using System;
using System.Reflection;
using BrineRia.Common.Logging;
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.Common.Utils;
using System.IO;


namespace BrineRia.SharePointExtensions.Galleries
{
	[Serializable()]
	internal sealed class ResourceGalleryManager : GalleryManager
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(ResourceGalleryManager).FullName);



		public ResourceGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}


		protected override GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls)
		{
			GalleryConfiguration galleryConf = this.Configuration;

			List<GalleryItem> items = null;

			try	{
				// The assembly comes from the GalleryContext, not from the configuration; the
				// configured Url appears only in error messages.
				Assembly asm = gctx.Assembly;

				if(asm == null)	{
					throw new GalleryException(
						string.Format(this.LoadResource("error.file.notfound"), galleryConf.Url)
					);
				}

				if(s_log.IsDebugEnabled)	{
					s_log.Debug(string.Format(
						"Get Gallery Items from assembly '{0}' with prefix '{1}'.", asm.FullName, null));
				}

				string[] resNames = asm.GetManifestResourceNames();

				// An assembly with no manifest resources leaves items null, so the method returns
				// null.
				if(resNames.Length > 0)	{
					items = new List<GalleryItem>(resNames.Length);

					GalleryItem item;
					foreach(string resName in resNames)	{
						item = new GalleryItem();
						if(completeUrls)	{
							item.Url = resName;
						}
						else	{
							item.Url = "~/" + resName;
						}
						item.Key = resName;
						// For example, "App.Images.logo.png" gets the title "App.Images.logo".
						item.Title = Path.GetFileNameWithoutExtension(resName);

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
