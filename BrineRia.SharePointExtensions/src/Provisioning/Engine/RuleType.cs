/*
 * Kinds of provisioning rule: action, parameter, condition or value.
 */
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Engine {
	/// <summary>
	/// RuleType
	/// </summary>
	public enum RuleType{
		Action,
		Parameter,
		Condition,
		Value,
	}

}
