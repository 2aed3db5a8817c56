/*
 * Turns minimal download on or off for the context web according to the Active condition. The web
 * is updated only when the flag actually flips.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
	[SetupAction("MinimalDownload")]
	public sealed class WebMinimalDownloadSetupAction : SetupAction
	{
		public WebMinimalDownloadSetupAction() : base("MinimalDownload")
		{
		}

		public ICondition Active
		{
			get;
			set;
		}

		protected override SetupActionResult Execute(SetupContext ctx)
		{
			var web = ctx.Web;

			var value = ConditionUtility.Check(this.Active, ctx);

			bool changed = false;
			// Comparing first makes repeated runs report no change and skip the save.
			if (web.EnableMinimalDownload != value)
			{
				web.EnableMinimalDownload = value;
				changed = true;
			}
			if (changed)
			{
				UnsafeUpdates.Restore(web, () =>
				{
					web.Update();
				});
			}

			return SetupActionResult.Create(changed);
		}
	}
}
