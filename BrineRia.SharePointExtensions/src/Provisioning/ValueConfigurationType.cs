/*
 * Data types a setup configuration value can have, from Text to Url.
 */
using System;

namespace BrineRia.SharePointExtensions.Provisioning{
	/// <summary>
	/// SetupConfigurationType
	/// </summary>
	public enum SetupConfigurationType{
		Text,
		Integer,
		Double,
		Bool,
		Date,
		Choice,
		Note,
		People,
		Url
	}

}
