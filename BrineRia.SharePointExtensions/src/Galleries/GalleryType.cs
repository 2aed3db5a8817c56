/*
 * Kinds of gallery source; Undefined is the default zero value.
 */
namespace BrineRia.SharePointExtensions.Galleries{
	/// <summary>
	/// GalleryType
	/// </summary>
	public enum GalleryType {
		Undefined,
		File,
		Directory,
		Resource,
		Site,
		Server,
		Remote,
		DirectoryList,
		Download
	}
	
}
