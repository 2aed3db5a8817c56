/*
 * Holds one audience entry: its audience type and text.
 */
using System;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	internal sealed class AudienceInfo
	{
		#region Properties
		public AudienceType Type { get; set; }
		public string Audience { get; set; }
		#endregion
	}
}
