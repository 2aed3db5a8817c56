/*
 * Carries the options of one gallery copy. GalleryManager.CopyItems fills it and passes it to
 * CopyListItems; by default the options are GalleryCopyOptions.None.
 */
using System;

namespace BrineRia.SharePointExtensions.Galleries{
	
	/// <summary>
	/// GalleryCopyParams
	/// </summary>
	[Serializable]
	public sealed class GalleryCopyParams {
		
		private GalleryCopyOptions m_options = GalleryCopyOptions.None;
		
		public GalleryCopyOptions Options {
			get { return m_options; }
			set { m_options = value; }
		}
	}
	
}
