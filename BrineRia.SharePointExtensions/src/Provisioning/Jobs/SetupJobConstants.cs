using System;

namespace BrineRia.SharePointExtensions.Provisioning.Jobs
{
	/// <summary>
	/// Set of constants that is shared among component of the SetupJob feature.
	/// </summary>
	/// 
	
	internal sealed class SetupJobConstants
	{
		public SetupJobConstants() { }

		/// <summary>
		/// Work item type used both when queuing setup work items and when counting them per
		/// content database.
		/// </summary>
		public static Guid JobWorkItemTypeId = new System.Guid("{5895B677-6D52-41E0-938E-AA8C65DDAB29}");
		/// <summary>
		/// Looked up in a web application's features to read the job name, title and schedule
		/// properties.
		/// </summary>
		public static Guid JobFeatureId = new System.Guid("{6327120C-F945-495F-8DAF-111B342584BC}");

	}
}
