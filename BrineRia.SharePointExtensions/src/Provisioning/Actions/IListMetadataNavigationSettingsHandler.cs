/*
 * Tells whether metadata navigation is enabled for a list and applies hierarchy and key filter
 * field names to it, each call returning a bool.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
	/// <summary>
	/// IListMetadataNavigationSettingsHandler
	/// </summary>
	public interface IListMetadataNavigationSettingsHandler {
		
		bool IsEnabled(SPList list);
		
		bool SetMetadataNavigationSettings(SPList list, IList<string> hierarchyFields, 
			IList<string> keyFilterFields);
		
	}
	
}
