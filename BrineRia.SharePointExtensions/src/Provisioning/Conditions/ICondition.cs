/*
 * Provisioning condition contracts: ICondition evaluates to a bool against a SetupContext,
 * INestableCondition takes child conditions, and IConditional takes a single condition through
 * SetCondition.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions {
	/// <summary>
	/// ICondition
	/// </summary>
	public interface ICondition {
		
		bool Check(SetupContext context);
	}

	/// <summary>
	/// INestableCondition
	/// </summary>
	internal interface INestableCondition {
		
		void AddCondition(ICondition condition);

	}
	
	/// <summary>
	/// IConditional
	/// </summary>
	internal interface IConditional {
		
		void SetCondition(ICondition condition);
	}

}
