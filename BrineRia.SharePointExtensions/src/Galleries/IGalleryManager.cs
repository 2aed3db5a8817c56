/*
 * Contract for reading the items of a GalleryContext, looking one up by key, copying items into a
 * SharePoint list and dropping cached results; overloads add a URL-completion switch and copy
 * options.
 */
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Galleries {
	/// <summary>
	/// IGalleryManager
	/// </summary>
	public interface IGalleryManager {
		
		GalleryItem[] GetItems(GalleryContext gctx);
		
		GalleryItem[] GetItems(GalleryContext gctx, bool completeUrls);
		
		GalleryItem GetItemByKey(GalleryContext gctx, string key);
		
		GalleryItem GetItemByKey(GalleryContext gctx, string key, bool completeUrls);
		
		int CopyItems(GalleryContext gctx, SPList targetList);
		
		int CopyItems(GalleryContext gctx, SPList targetList, GalleryCopyOptions options);
		
		void InvalidateCache(GalleryContext gctx);
		
	}
	
}
