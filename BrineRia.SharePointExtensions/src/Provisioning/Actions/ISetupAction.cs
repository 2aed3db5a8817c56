/*
 * Internal setup action contract: Check and Setup each take a SetupContext and return a
 * SetupActionResult.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
	/// <summary>
	/// ISetupAction
	/// </summary>
	internal interface ISetupAction {
		
		SetupActionResult Check(SetupContext ctx);
		SetupActionResult Setup(SetupContext ctx);

	}

}
