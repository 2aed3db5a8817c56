/*
 * Bit flags for copying gallery items; All covers the low sixteen bits, Overwrite and Checkin
 * included.
 */
using System;

namespace BrineRia.SharePointExtensions.Galleries{
	
	/// <summary>
	/// GalleryCopyOptions
	/// </summary>
	[Flags]
	public enum GalleryCopyOptions {
		None = 0,
		Overwrite = 1,
		Checkin = 2,
		All = UInt16.MaxValue
	}
	
}
