/*
 * Hooks around a SetupAction; AfterExecute receives the action's result and returns a
 * SetupActionResult of its own.
 */
using BrineRia.SharePointExtensions.Provisioning.Actions;

namespace BrineRia.SharePointExtensions.Provisioning {
	/// <summary>
	/// ISetupActionDelegate
	/// </summary>
	public interface ISetupActionDelegate {

		SetupActionResult BeforeExecute(SetupAction action);
		
		SetupActionResult AfterExecute(SetupAction action, SetupActionResult result);
		
	}

}
