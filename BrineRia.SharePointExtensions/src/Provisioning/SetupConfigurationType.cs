/*
 * Declares an empty abstract options base, constructible only within the assembly.
 */
namespace BrineRia.SharePointExtensions.Provisioning
{
	internal abstract class SetupConfigurationTypeOptions
	{
		internal SetupConfigurationTypeOptions()
		{
		}
	}
}
