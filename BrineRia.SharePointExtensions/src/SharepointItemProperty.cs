namespace BrineRia.SharePointExtensions{
	
	/// <summary>
	/// PropertyVisibility
	/// </summary>
	public enum PropertyVisibility{
		/// <summary>
		/// Exists is 0, the default visibility.
		/// </summary>
		Exists,
		NotExists,
		Boolean
	}
	
	/// <summary>
	/// SharepointItemType
	/// </summary>
	public enum SharepointItemType {
		Normal,
		Key,
		WebName,
		WebProperty
	}

}
