/*
 * Receives the name, title and result of an executed setup action.
 */
using BrineRia.SharePointExtensions.Provisioning.Actions;

namespace BrineRia.SharePointExtensions.Provisioning {
	/// <summary>
	/// ISetupResultDelegate
	/// </summary>
	public interface ISetupResultDelegate {

		void ActionExecuted(string name, string title, SetupActionResult result);
	}

}
