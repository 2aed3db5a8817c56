/*
 * Writes the configured Value under a fixed property key, so only the value varies between setups.
 */
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("SearchCenterUrl")]
	public class SearchCenterUrlWebPropertySetupAction : ValueWebPropertySetupAction
	{
		public SearchCenterUrlWebPropertySetupAction() : base("SearchCenterUrl")
		{
		}

		protected override string GetKey(SetupContext ctx)
		{
			return "SRCH_ENH_FTR_URL_WEB";
		}
	}
}
