/*
 * Internal contract for storing an object value under a string key.
 */
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Engine {
	/// <summary>
	/// IDynamicProperties
	/// </summary>
	internal interface IDynamicProperties {
		
		void SetValue(string key, object val);
		
	}

}
