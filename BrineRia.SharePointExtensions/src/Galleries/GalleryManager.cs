/*
 * Gives gallery managers a shared base. Subclasses supply FetchListItems and CopyListItems, and
 * the public GetItems, GetItemByKey and CopyItems overloads all go through them. GetItems lets the
 * context's item reader see each fetched item. GetItemByKey scans the result of GetItems, and
 * CopyItems wraps its options in a GalleryCopyParams. The configuration is fixed at construction.
 * The resource manager is created lazily and is not serialized.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using Microsoft.SharePoint;


namespace BrineRia.SharePointExtensions.Galleries
{
	/// <summary>
	/// Base of the gallery managers: reads the items of one gallery configuration.
	/// </summary>
	[Serializable()]
	public abstract class GalleryManager : IGalleryManager, IDisposable
	{
		private readonly GalleryConfiguration m_configuration;

		/// <summary>
		/// Not serialized; after deserialization it is null until LoadResource creates it again.
		/// </summary>
		[NonSerialized]
		private ResourceManager m_resourceManager;



		protected GalleryManager(GalleryConfiguration galleryConfig)
		{
			m_configuration = galleryConfig;
		}


		public GalleryConfiguration Configuration
		{
			get { return m_configuration; }
		}


		protected abstract GalleryItem[] FetchListItems(GalleryContext gctx, bool completeUrls);

		protected abstract int CopyListItems(GalleryContext gctx, SPList targetList, GalleryCopyParams options);


		public GalleryItem[] GetItems(GalleryContext gctx)
		{
			return this.GetItems(gctx, true);
		}

		public GalleryItem[] GetItems(GalleryContext gctx, bool completeUrls)
		{
			GalleryItem[] items = this.FetchListItems(gctx, completeUrls);

			// If the fetch returns null, or there is no context or reader, the items are returned
			// untouched.
			if(items != null && gctx != null && gctx.ItemReader != null)	{
				foreach(GalleryItem item in items)	{
					gctx.ItemReader.ReadItem(item);
				}
			}
			return items;
		}

		public GalleryItem GetItemByKey(GalleryContext gctx, string key)
		{
			return this.GetItemByKey(gctx, key, true);
		}

		/// <summary>
		/// Fetches every item on each call and returns the first whose key matches, ignoring case.
		/// A null key matches an item whose key is null.
		/// </summary>
		public virtual GalleryItem GetItemByKey(GalleryContext gctx, string key, bool completeUrls)
		{
			GalleryItem[] items = this.GetItems(gctx, completeUrls);

			if(items != null)	{
				foreach(GalleryItem item in items)	{
					if(string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))	{
						return item;
					}
				}
			}
			return null;
		}

		public int CopyItems(GalleryContext gctx, SPList targetList)
		{
			return this.CopyItems(gctx, targetList, GalleryCopyOptions.None);
		}

		public int CopyItems(GalleryContext gctx, SPList targetList, GalleryCopyOptions options)
		{
			GalleryCopyParams copyParams = new GalleryCopyParams();
			copyParams.Options = options;

			return this.CopyListItems(gctx, targetList, copyParams);
		}

		/// <summary>
		/// The items are read anew on every call; there is no cache to drop.
		/// </summary>
		public virtual void InvalidateCache(GalleryContext gctx)
		{
		}


		/// <summary>
		/// Makes the full url of a file of the gallery.
		/// </summary>
		protected string BuildFullUrl(string fileName)
		{
			// Passes the file name as an application-relative path, so "a.png" becomes
			// BuildUrl("~/a.png").
			return m_configuration.BuildUrl("~/" + fileName);
		}

		protected string LoadResource(string id)
		{
			// Looks resources up in the thread's CurrentCulture, not in CurrentUICulture.
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			try	{
				if(m_resourceManager == null)	{
					m_resourceManager = new ResourceManager(typeof(GalleryManager));
				}
				// Falls back to the id itself, both when the resource is missing and when loading
				// fails in any way.
				return m_resourceManager.GetString(id, culture) ?? id;
			}
			catch(Exception)	{
				return id;
			}
		}


		public virtual void Dispose()
		{
		}
	}
}
