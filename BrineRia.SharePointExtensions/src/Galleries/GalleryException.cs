/*
 * Signals a gallery failure, with an optional inner cause.
 */
using System;
using System.Runtime.Serialization;

namespace BrineRia.SharePointExtensions.Galleries{
	
	/// <summary>
	/// GalleryException
	/// </summary>
	[Serializable]
	public class GalleryException : Exception {
		
		public GalleryException(string message)
			: base(message) {
		}
		
		public GalleryException(string message, Exception innerException)
			: base(message, innerException) {
		}
		
		/// <summary>
		/// Rebuilds the exception from serialized data, so that it can be passed across
		/// serialization boundaries.
		/// </summary>
		protected GalleryException(SerializationInfo info, StreamingContext context)
			: base(info, context) {
		}
	}
	
}
