/*
 * Internal contract for values that hold child IValue entries added through AddValue.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Values {
	/// <summary>
	/// INestableValue
	/// </summary>
	internal interface INestableValue{
		
		void AddValue(IValue condition);
		
	}

}
