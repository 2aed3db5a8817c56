/*
 * Three-state condition result; True is -1, False 0, Unknown -2.
 */
namespace BrineRia.SharePointExtensions.Provisioning.Conditions {
	/// <summary>
	/// ConditionState
	/// </summary>
	internal enum ConditionState {
		True = -1,
		False = 0,
		Unknown = -2
	}

}
