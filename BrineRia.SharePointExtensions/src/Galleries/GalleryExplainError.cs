namespace BrineRia.SharePointExtensions.Galleries{
	
	/// <summary>
	/// Explains the errors of remote galleries: hands on to <see cref="ExceptionExplainer"/>.
	/// </summary>
	internal static class GalleryExplainError {
		
		/// <summary>
		/// Holds no state of its own; every call returns the shared explainer.
		/// </summary>
		internal static ExceptionExplainer Instance { get { return ExceptionExplainer.Instance; } }
	}
	
}
