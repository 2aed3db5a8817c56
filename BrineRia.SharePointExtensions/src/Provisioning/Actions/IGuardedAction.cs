/*
 * Internal contract for setup actions that accept an ICondition through SetCondition.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
	/// <summary>
	/// IGuardedAction
	/// </summary>
	internal interface IGuardedAction{
		
		void SetCondition(ICondition condition);
		
	}

}
