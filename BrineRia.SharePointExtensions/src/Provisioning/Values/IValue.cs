/*
 * Internal value contract that computes an object from the SetupContext and an old value passed
 * in.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	/// <summary>
	/// IValue
	/// </summary>
	internal interface IValue {
		
		object GetValue(SetupContext context, object old);

	}

}
