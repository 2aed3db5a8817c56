/*
 * Internal context value that yields an object and reports whether it has changes.
 */
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Engine {
	/// <summary>
	/// IContextValue
	/// </summary>
	internal interface IContextValue {
		
		object GetValue();
		
		bool HasChanges();
	}

}
