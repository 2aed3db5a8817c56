/*
 * Setup parameter contract: exposes a key and a configuration type, and converts a raw value or
 * supplies a default, both with the SetupContext at hand.
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters {
	/// <summary>
	/// ISetupParameter
	/// </summary>
	public interface ISetupParameter {
		
		string GetKey();

		SetupConfigurationType GetParameterType();
		
		object ConvertValue(SetupContext ctx, object val);
		
		object GetDefaultValue(SetupContext ctx);
		
	}

}
