/*
 * Lets a tool part hand out and replace its gallery configuration object.
 */
namespace BrineRia.SharePointExtensions.Galleries {
	/// <summary>
	/// IGalleryToolPart
	/// </summary>
	public interface IGalleryToolPart {

		GalleryToolPartConfiguration GetGalleryToolPartConfig();
		
		void SetGalleryToolPartConfig(GalleryToolPartConfiguration conf);
		
	}
	
}
