/*
 * Control contract that reads and writes its property value as a string.
 */
using System.Web.UI;

namespace BrineRia.SharePointExtensions.PropertyAdmin {
	/// <summary>
	/// IPropertyControl
	/// </summary>
	public interface IPropertyControl {
		
		string GetValue();
		
		void SetValue(string value);
	}
		
}
