/*
 * Resolves a single gallery item from its key without reading any storage. The key becomes a file
 * name, optionally through View as a format string, and that name is combined with the configured
 * Url or with "~/". Listing and copying throw NotSupportedException, so GetItemByKey is the only
 * working entry point.
 */
using System;
using BrineRia.Common.Security;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using System.Xml.Serialization;
using BrineRia.Common.Utils;


namespace BrineRia.SharePointExtensions.Galleries
{
	[Serializable()]
	internal sealed class DownloadGalleryManager : GalleryManager
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(DownloadGalleryManager));

		public DownloadGalleryManager(GalleryConfiguration galleryConfig)
			: base(galleryConfig)
		{
		}


		public override GalleryItem GetItemByKey(GalleryContext gctx, string key, bool completeUrls)
		{
			GalleryItem item = new GalleryItem();
			item.Key = key;

			string fileName = key;
			string viewName = this.Configuration.View;

			if(viewName != null)	{
				// View is a composite format string whose {0} receives the key. For example, View
				// "{0}.zip" with key "setup" gives "setup.zip".
				fileName = string.Format(viewName, key);
			}

			if(completeUrls)	{
				item.Url = BrineRia.Common.Utils.UrlUtility.CombineUrl(this.Configuration.Url, fileName);
			}
			else	{
				item.Url = "~/" + fileName;
			}

			// Title and Description are left unset on the returned item.
			return item;
		}

		protected override GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls)
		{
			throw new NotSupportedException();
		}


		protected override int CopyListItems(GalleryContext gctx, SPList targetList, GalleryCopyParams options)
		{
			throw new System.NotSupportedException();
		}
	}
}
