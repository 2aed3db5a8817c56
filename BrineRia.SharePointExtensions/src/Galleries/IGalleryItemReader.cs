/*
 * Callback contract that receives one gallery item per ReadItem call.
 */
namespace BrineRia.SharePointExtensions.Galleries {
	/// <summary>
	/// IGalleryItemReader
	/// </summary>
	public interface IGalleryItemReader {
		
		void ReadItem(GalleryItem item);
			
	}
	
}
