/*
 * Internal contract for setup actions that collect child setup actions through Add.
 */
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
	/// <summary>
	/// ICompositeAction
	/// </summary>
	internal interface ICompositeAction {
		
		void Add(ISetupAction action);
	}

}
