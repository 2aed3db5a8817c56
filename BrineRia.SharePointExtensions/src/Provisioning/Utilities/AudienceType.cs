/*
 * Internal audience kinds with fixed numeric values, Unknown being zero.
 */
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	/// <summary>
	/// AudienceType
	/// </summary>
	internal enum AudienceType {
		Unknown 					= 0,
		Global						= 1,
		DistributionList		= 2,
		SharePointGroup		= 3
	}

}
